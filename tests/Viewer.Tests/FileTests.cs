/*
 * Exercises opening, editing, saving and save-as through a main view model built from the
 * program's own registration. Each test works in its own temporary folder. A test either copies
 * the sample file shipped beside the test binaries or writes a small JSON file inline, then reads
 * the saved JSON back to check versions, schemas and last-pass records. A missing or malformed
 * file must leave the open file as it was.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;
using Xunit;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Tests;

public class FileTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder and a fresh
    /// view model.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly MainWindowViewModel _viewModel = App.ConfigureServices().GetRequiredService<MainWindowViewModel>();

    private string CopySample(string name)
    {
        var path = Path.Combine(_folder, name);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "test-file.json"), path);
        return path;
    }

    [Fact]
    public async Task OpenEditSaveAndSaveAs()
    {
        var path = CopySample("tests.json");
        await _viewModel.OpenAsync(path);
        Assert.Equal(["Validation", "Extraction"], _viewModel.Stages.Select(stage => stage.Name));
        var extraction = _viewModel.Stages[1];
        Assert.Equal(["receipt-fenced", "receipt-wrong-total", "missing-image"], extraction.TestCases.Select(testCase => testCase.Id));

        // The prompt edit, the added case and the deleted case all mark the extraction stage as
        // edited and the file as unsaved, which adds the asterisk to the title.
        extraction.Prompt = "Extract the total.";
        extraction.AddTestCaseCommand.Execute(null);
        extraction.DeleteTestCaseCommand.Execute(extraction.TestCases[0]);
        Assert.Equal("tests.json* - Integration Test Viewer", _viewModel.Title);
        await _viewModel.SaveCommand.ExecuteAsync(null);

        var stages = JObject.Parse(File.ReadAllText(path))["stages"]!;
        Assert.Equal(2, (int)stages["validation"]!["version"]!);
        Assert.Equal(2, (int)stages["extraction"]!["version"]!);
        Assert.Equal("object", (string?)stages["validation"]!["outputSchema"]!["type"]);
        // An absent schema is written as an explicit JSON null rather than being left out.
        Assert.Equal(JTokenType.Null, stages["extraction"]!["outputSchema"]!.Type);
        // The last-pass record keeps the version the case passed on, not the version just bumped
        // by the save.
        Assert.Equal(1, (int)stages["validation"]!["tests"]!["cases"]![0]!["lastPassed"]!["onVersion"]!);
        Assert.Equal("tests.json - Integration Test Viewer", _viewModel.Title);

        var copy = Path.Combine(_folder, "copy.json");
        await _viewModel.SaveAsAsync(copy);
        Assert.Equal("copy.json - Integration Test Viewer", _viewModel.Title);
        // Reopening the copy shows what was actually written: the edited prompt, version 2, the
        // first case gone and the new case last with its placeholder Id.
        await _viewModel.OpenAsync(copy);
        extraction = _viewModel.Stages[1];
        Assert.Equal("Extract the total.", extraction.Prompt);
        Assert.Equal(2, extraction.Version);
        Assert.Equal(["receipt-wrong-total", "missing-image", "<Enter ID>"], extraction.TestCases.Select(testCase => testCase.Id));
    }

    [Fact]
    public async Task SchemaIsReadAsObjectOrTextAndWrittenAsObjectOrExplicitNull()
    {
        var path = Path.Combine(_folder, "schemas.json");
        // The validation schema is given as text and the extraction schema as an object, and both
        // stages start at version 1.
        File.WriteAllText(path, """
            { "stages": {
                "validation": { "outputSchema": "{ \"type\": \"object\" }", "version": 1 },
                "extraction": { "outputSchema": { "type": "array" }, "version": 1 } } }
            """);
        await _viewModel.OpenAsync(path);
        Assert.Equal("object", (string?)JObject.Parse(_viewModel.Stages[0].OutputSchema!)["type"]);

        // Text that is not JSON leaves the schema null, and the change counts as an edit:
        // extraction moves to version 2 and is written with a null schema, while untouched
        // validation stays at 1.
        _viewModel.Stages[1].OutputSchema = "{ not json";
        Assert.Null(_viewModel.Stages[1].OutputSchema);
        await _viewModel.SaveCommand.ExecuteAsync(null);

        var stages = JObject.Parse(File.ReadAllText(path))["stages"]!;
        Assert.Equal("object", (string?)stages["validation"]!["outputSchema"]!["type"]);
        Assert.Equal(1, (int)stages["validation"]!["version"]!);
        Assert.Equal(JTokenType.Null, stages["extraction"]!["outputSchema"]!.Type);
        Assert.Equal(2, (int)stages["extraction"]!["version"]!);
    }

    [Fact]
    public async Task MissingOrMalformedFileShowsMessageAndKeepsTheOpenFile()
    {
        await _viewModel.OpenAsync(CopySample("tests.json"));
        var openFile = _viewModel.CurrentTestFile;

        // The message names the missing path, and the open file and its stages stay unchanged.
        await _viewModel.OpenAsync(Path.Combine(_folder, "missing.json"));
        Assert.Contains("missing.json", _viewModel.Message);
        Assert.Same(openFile, _viewModel.CurrentTestFile);

        var malformed = Path.Combine(_folder, "malformed.json");
        File.WriteAllText(malformed, "{ \"stages\": {");
        await _viewModel.OpenAsync(malformed);
        // This message comes from the FormatException thrown by the file service for the cut-off
        // JSON.
        Assert.StartsWith("Failed to parse JSON file", _viewModel.Message);
        Assert.Same(openFile, _viewModel.CurrentTestFile);
        Assert.Equal(2, _viewModel.Stages.Count);
    }
}
