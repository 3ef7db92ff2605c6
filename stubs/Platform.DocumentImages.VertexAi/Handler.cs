// Stand-in for the platform library's ProcessPrompt handler (no registry serves that library): it
// takes the image from the command or downloads it, and hands it with the prompt to the model.
using MediatR;

namespace Platform.DocumentImages.VertexAi.ProcessPrompt;

public class Handler : IRequestHandler<Command, Result>
{
    private static readonly HttpClient HttpClient = new();

    public async Task<Result> Handle(Command request, CancellationToken cancellationToken)
    {
        var image = request.ImageContent;
        if (image == null)
        {
            try
            {
                image = await HttpClient.GetByteArrayAsync(request.ImageUrl, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                return new Result(false, $"Failed to download image from '{request.ImageUrl}': {ex.Message}");
            }
        }

        return VertexAiModel.GenerateContent(image, request.Configuration);
    }
}
