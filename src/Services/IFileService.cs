/*
 * Loads and saves a test file. Callers treat a null load as a missing file and a FormatException
 * as malformed JSON.
 */
using System.Threading.Tasks;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Services;

public interface IFileService
{
    Task<TestFileModel?> LoadTestFileAsync(string filePath);
    Task SaveTestFileAsync(TestFileModel model, string filePath);
}
