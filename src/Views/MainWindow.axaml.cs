using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>
    /// Bound by name from the window's markup, so renaming it breaks the menu item.
    /// </summary>
    private void ExitMenuItem_OnClick(object? sender, RoutedEventArgs e) => Close();
}
