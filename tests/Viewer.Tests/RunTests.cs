/*
 * Runs single test cases end to end. Each test writes a file with one stage and one case, opens
 * it, and points the case's image URL at a local PNG server whose embedded text becomes the
 * model's reply. The tests compare that reply with the expected outputs and check the result
 * message, the icons and the last-pass record. They also cover when running is enabled, the status
 * icon after a save bumps the version, a failed download, and the image loader.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Services;
using Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;
using Xunit;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Tests;

public class RunTests
{
    private readonly ServiceProvider _services = App.ConfigureServices();
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.json");

    /// <summary>
    /// The view model is a singleton, so every use within one test reaches the same instance.
    /// </summary>
    private MainWindowViewModel ViewModel => _services.GetRequiredService<MainWindowViewModel>();

    private async Task<TestCaseViewModel> OpenCaseAsync(string stage, string url, string[] expectedOutputs)
    {
        var testCase = new JObject { ["id"] = "case", ["inputImageUrl"] = url, ["expectedOutputs"] = new JArray(expectedOutputs) };
        var stageObject = new JObject
        {
            ["systemInstruction"] = "Read the document.", ["prompt"] = "Answer in JSON.", ["model"] = "model", ["version"] = 1,
            ["tests"] = new JObject { ["cases"] = new JArray(testCase) }
        };
        // Only the named stage is written, so it is always Stages[0] after opening.
        File.WriteAllText(_path, new JObject { ["stages"] = new JObject { [stage] = stageObject } }.ToString());
        await ViewModel.OpenAsync(_path);
        return ViewModel.Stages[0].TestCases[0];
    }

    [Fact]
    public async Task RunRecordsTheResultAndTheStatusFollowsTheVersion()
    {
        using var server = new PngServer("{\"isValid\": true}");
        // The case starts with an empty URL, so running stays disabled until a URL is set.
        var testCase = await OpenCaseAsync("validation", "", ["{\"isValid\": true}"]);
        var runEnabledChanged = false;
        testCase.RunTestCommand.CanExecuteChanged += (_, _) => runEnabledChanged = true;
        testCase.InputImageUrl = server.Url;
        // Setting the URL must both raise CanExecuteChanged and enable the command.
        Assert.True(runEnabledChanged && testCase.RunTestCommand.CanExecute(null));

        await testCase.RunTestCommand.ExecuteAsync(null);
        Assert.Equal("Test Passed!", testCase.TestResultMessage);
        Assert.Equal("✔️", testCase.TestDisplayStatusIcon);
        // v1 is the stage's version at the time of the run.
        Assert.StartsWith("Last passed: v1 at ", testCase.LastPassedDisplay);
        testCase.ShowLastPassedValueCommand.Execute(null);
        Assert.True(testCase.IsShowingLastPassedValue);
        Assert.Equal("{\"isValid\": true}", testCase.LastPassedValue);
        testCase.HideLastPassedValueCommand.Execute(null);
        Assert.True(testCase.IsEditingTestCase);

        // The prompt edit bumps the stage to version 2 on save, so the pass on v1 no longer counts
        // and the icon shows "?", while the file still records the pass on version 1.
        ViewModel.Stages[0].Prompt = "Is the document readable?";
        await ViewModel.SaveCommand.ExecuteAsync(null);
        Assert.Equal("?", testCase.TestDisplayStatusIcon);
        var lastPassed = JObject.Parse(File.ReadAllText(_path))["stages"]!["validation"]!["tests"]!["cases"]![0]!["lastPassed"]!;
        Assert.True((bool)lastPassed["isSuccess"]!);
        Assert.Equal(1, (int)lastPassed["onVersion"]!);
    }

    /// <summary>
    /// Worked cases: a fenced reply of 12.5 matches an expected 12.50; a reply with no JSON fails
    /// to parse; an actual total of [10, 2.5] matches an expected 12.5, and a field missing from a
    /// reply item does not fail it; a total given as the text "12.5" reads as null; validation
    /// passes on a matching isValid despite a different reason; with several expected outputs, one
    /// match is enough and a non-JSON entry is passed over; with none, the run fails before any
    /// call is made.
    /// </summary>
    [Theory]
    [InlineData("extraction", "Here:\n```json\n{\"total\": 12.5}\n```", new[] { "{\"total\": 12.50}" }, "Test Passed!")]
    [InlineData("extraction", "no JSON here", new[] { "{\"total\": 1}" }, "Test Failed: Failed to parse actual Vertex AI output as JSON")]
    [InlineData("extraction", "{\"total\": [10, 2.5], \"items\": [{\"total\": 5}]}", new[] { "{\"total\": 12.5, \"items\": [{\"total\": 5, \"quantity\": 1}]}" }, "Test Passed!")]
    [InlineData("extraction", "{\"total\": \"12.5\", \"items\": [{\"total\": 5}]}", new[] { "{\"total\": 12.5, \"items\": [{\"total\": 5}, {\"total\": 1}]}" },
        "Test Failed: Output mismatch. Extraction mismatch: total: Mismatch. Expected: 12.5, Actual: null; Items count mismatch. Expected: 2, Actual: 1")]
    [InlineData("validation", "{\"isValid\": true, \"reason\": \"sharp\"}", new[] { "{\"isValid\": true, \"reason\": \"other\"}" }, "Test Passed!")]
    [InlineData("validation", "{\"isValid\": false}", new[] { "{\"isValid\": true}" }, "Test Failed: Output mismatch. Validation failed (isValid mismatch).")]
    [InlineData("extraction", "{\"total\": 1}", new[] { "not json", "{\"total\": 1}" }, "Test Passed!")]
    [InlineData("extraction", "{\"total\": 1}", new[] { "{\"total\": 2}", "{\"total\": 3}" }, "Test Failed: Output mismatch. Extraction mismatch: total: Mismatch. Expected: 2, Actual: 1\n")]
    [InlineData("extraction", "{\"total\": 1}", new string[0], "Test Failed: Missing Input Image URL or Expected Outputs in Test Case.")]
    public async Task ReplyIsComparedWithTheExpectedOutputs(string stage, string reply, string[] expectedOutputs, string message)
    {
        using var server = new PngServer(reply);
        var testCase = await OpenCaseAsync(stage, server.Url, expectedOutputs);

        await testCase.RunTestCommand.ExecuteAsync(null);
        // StartsWith is used because failure messages can go on past the prefix given in each row.
        Assert.StartsWith(message, testCase.TestResultMessage);
        Assert.Equal(message == "Test Passed!" ? "✔️" : "❌", testCase.TestResultIcon);
    }

    [Fact]
    public async Task HandlerFailureFailsTheRunWithItsMessage()
    {
        // Nothing normally listens on loopback port 1, so the handler's download fails and its
        // error text becomes the failure message.
        var testCase = await OpenCaseAsync("extraction", "http://127.0.0.1:1/missing.png", ["{\"total\": 1}"]);

        await testCase.RunTestCommand.ExecuteAsync(null);
        Assert.StartsWith("Test Failed: Failed to download image from 'http://127.0.0.1:1/missing.png'", testCase.TestResultMessage);
    }

    /// <summary>
    /// AvaloniaFact runs the test on the headless Avalonia platform, which decoding a Bitmap
    /// requires.
    /// </summary>
    [AvaloniaFact]
    public async Task ImageLoaderGivesTheBitmapOrNull()
    {
        using var server = new PngServer("{}");
        var imageLoader = _services.GetRequiredService<IImageLoaderService>();

        // The 1x1 size is the one written into the served PNG's IHDR chunk.
        Assert.Equal(new PixelSize(1, 1), (await imageLoader.LoadImageFromUrlAsync(server.Url))!.PixelSize);
        Assert.Null(await imageLoader.LoadImageFromUrlAsync("http://127.0.0.1:1/missing.png"));
    }
}
