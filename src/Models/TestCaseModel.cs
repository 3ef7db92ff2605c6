using System.Collections.Generic;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

/// <summary>
/// A run passes when the reply matches any one of ExpectedOutputs.
/// </summary>
public class TestCaseModel
{
    public string? Id { get; set; }
    public string? InputImageUrl { get; set; }
    public List<string>? ExpectedOutputs { get; set; } // Keep as List to handle multiple allowed outputs
    public LastPassedModel? LastPassed { get; set; }
}
