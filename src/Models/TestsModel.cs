/*
 * Wraps a stage's list of test cases; the list may be null.
 */
using System.Collections.Generic;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

public class TestsModel
{
    public List<TestCaseModel>? Cases { get; set; }
}
