/*
 * Code-behind for an Avalonia window that builds three item templates in code and wires the Open,
 * Save As and Exit menu items. The templates bind by property name against whatever item they
 * render, so any item exposing those names works. File commands go through the window's
 * StorageProvider pickers and pass a local path to the view model in DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Views;

public partial class MainWindow : Window
{
    public static readonly FuncDataTemplate<object> TitleTemplate =
        new FuncDataTemplate<object>((item, scope) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        });

    /// <summary>
    /// The status icon hides when HasTestDisplayStatusIcon is false, so the Id text shifts left.
    /// The Id is also bound as a tooltip so long ids can still be read.
    /// </summary>
    public static readonly FuncDataTemplate<object> TestStatusTemplate =
        new FuncDataTemplate<object>((item, scope) =>
        {
            var status = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("TestDisplayStatusIcon"),
                FontWeight = FontWeight.Bold,
                [!Visual.IsVisibleProperty] = new Binding("HasTestDisplayStatusIcon")
            };
            ToolTip.SetTip(status, "Test status on current file version (✔\uFE0F=Passed, ❌=Failed, ?=Outdated)");

            var name = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Id"),
                [!ToolTip.TipProperty] = new Binding("Id")
            };

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            panel.Children.Add(status);
            panel.Children.Add(name);
            return panel;
        });

    public static readonly FuncDataTemplate<object> OutputLineTemplate =
        new FuncDataTemplate<object>((item, scope) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = new FontFamily("Consolas,Menlo,Monospace")
        });

    public MainWindow() => InitializeComponent();

    /// <summary>
    /// If DataContext holds another type, this cast throws.
    /// </summary>
    private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

    private async void OpenMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open test file" });
        // A cancelled picker returns an empty list. Only the first pick is used, and picks with no
        // local file path are ignored.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            await ViewModel.OpenAsync(path);
    }

    private async void SaveAsMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Save test file as" });
        // A cancelled save dialog returns null, which skips the save.
        if (file?.TryGetLocalPath() is { } path)
            await ViewModel.SaveAsAsync(path);
    }

    private void ExitMenuItem_OnClick(object? sender, RoutedEventArgs e) => Close();
}
