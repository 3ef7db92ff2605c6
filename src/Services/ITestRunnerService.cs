/*
 * Runs one test case of a stage against the model and returns its result. The prompt type chooses
 * whether the reply is compared as a validation or as an extraction.
 */
using System.Threading.Tasks;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Models;
using Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;
using Platform.DocumentImages.VertexAi.Common;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Services;

public interface ITestRunnerService
{
    Task<TestRunResult> RunTestAsync(TestCaseViewModel testCaseVm, StageViewModel stageVm, TestFileModel testFileModel, PromptType promptType);
}
