using Avalonia;
using Avalonia.Headless;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Tests;

/// <summary>
/// The program's App on the headless platform, drawing with Skia so that real bitmaps decode.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
