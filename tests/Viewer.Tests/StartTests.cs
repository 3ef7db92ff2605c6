/*
 * Opens the real main window on the headless platform, with its view model taken from the
 * program's registration. It checks that the File menu comes first and that the title shows no
 * file name, then clicks Exit and expects the window to be hidden.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Views;
using Xunit;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindowOpensWithFileMenuAndExitClosesIt()
    {
        var window = new MainWindow { DataContext = App.ConfigureServices().GetRequiredService<MainWindowViewModel>() };
        window.Show();

        var items = window.GetLogicalDescendants().OfType<MenuItem>().ToList();
        Assert.Equal("_File", items[0].Header);
        Assert.Equal("Integration Test Viewer", window.Title);

        // Raising the Click routed event on the menu item plays the part of a user's click.
        items.Single(item => (string?)item.Header == "E_xit").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.False(window.IsVisible);
    }
}
