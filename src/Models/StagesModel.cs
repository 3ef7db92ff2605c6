/*
 * The two stages of a test file; either one may be absent.
 */
namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

public class StagesModel
{
    public StageModel? Validation { get; set; }
    public StageModel? Extraction { get; set; }
}
