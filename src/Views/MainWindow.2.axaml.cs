using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Views
{
    public partial class MainWindow : Window
    {
        internal static readonly FuncDataTemplate<object> TitleTemplate =
            new FuncDataTemplate<object>((item, scope) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Title")
            });

        internal static readonly FuncDataTemplate<object> TestStatusTemplate =
            new FuncDataTemplate<object>((item, scope) =>
            {
                var status = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("StatusSymbol"),
                    FontWeight = FontWeight.Bold,
                    [!Visual.IsVisibleProperty] = new Binding("HasStatus")
                };
                ToolTip.SetTip(status, "Test status on current file version (✔\uFE0F=Passed, ❌=Failed, ?=Outdated)");

                var name = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    [!ToolTip.TipProperty] = new Binding("Name")
                };

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5d
                };
                panel.Children.Add(status);
                panel.Children.Add(name);
                return panel;
            });

        internal static readonly FuncDataTemplate<object> OutputLineTemplate =
            new FuncDataTemplate<object>((item, scope) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = new FontFamily("Consolas,Menlo,Monospace")
            });

        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
