// Stand-in for the platform library's ProcessPrompt request (no registry serves that library):
// one image, given as bytes or as a URL, and the prompt to run on it.
using MediatR;
using Platform.DocumentImages.VertexAi.Common;

namespace Platform.DocumentImages.VertexAi.ProcessPrompt;

public record Command(
    Guid LocalityId,
    byte[]? ImageContent,
    string? ImageUrl,
    PromptConfiguration Configuration,
    PromptType PromptType) : IRequest<Result>;

/// <summary>
/// The model's reply, or the error text when IsSuccess is false.
/// </summary>
public record Result(bool IsSuccess, string? Content);
