/*
 * Observable data holder; each annotated field gets a generated property raising change
 * notifications, and FilePath is assigned by FileService after loading or saving.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

public partial class TestFileModel : ObservableObject
{
    [ObservableProperty]
    private string? _localityId;

    [ObservableProperty]
    private StagesModel? _stages;

    [ObservableProperty]
    private string? _filePath;
}
