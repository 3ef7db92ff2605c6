// Stand-in for the platform library's PromptConfiguration (no registry serves that library):
// the members that the viewer sets.
using Google.Cloud.AIPlatform.V1;

namespace Platform.DocumentImages.VertexAi.Common;

public class PromptConfiguration
{
    public string? SystemInstruction { get; set; }
    public string? Prompt { get; set; }
    public float Temperature { get; set; }
    public OpenApiSchema? OutputSchema { get; set; }
    public string? Model { get; set; }
}
