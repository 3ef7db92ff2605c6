/*
 * Starts the desktop window with its view model taken from a service container, and builds that
 * container in one static method that the tests also call. ConfigureServices registers the three
 * services and the main view model as singletons, the stage and case view models as transient, and
 * the MediatR handlers found in the assembly that holds Command. Each call builds a new provider,
 * so each caller gets its own set of singletons.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Services;
using Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Views;
using Platform.DocumentImages.VertexAi.ProcessPrompt;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window here; any other lifetime opens
        // nothing.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = ConfigureServices().GetRequiredService<MainWindowViewModel>()
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The program's one registration; the tests build their services here too.
    /// </summary>
    public static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IFileService, FileService>();
        services.AddSingleton<IImageLoaderService, ImageLoaderService>();
        services.AddSingleton<ITestRunnerService, TestRunnerService>();
        // Scanning the assembly of Command picks up the ProcessPrompt Handler that sits beside it.
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Command).Assembly));
        services.AddSingleton<MainWindowViewModel>();
        // Transient, so each stage that CreateStage builds gets a fresh view model rather than a
        // shared one.
        services.AddTransient<StageViewModel>();
        services.AddTransient<TestCaseViewModel>();
        return services.BuildServiceProvider();
    }
}
