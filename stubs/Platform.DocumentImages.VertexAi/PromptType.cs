// Stand-in for the platform library's PromptType (no registry serves that library): the two stages.
namespace Platform.DocumentImages.VertexAi.Common;

public enum PromptType
{
    Validation,
    Extraction
}
