/*
 * Holds the open test file, one stage view model for each stage the file contains, an unsaved mark
 * and a message line, and drives open, save and save-as. Opening loads through the file service,
 * rebuilds the stage list with Validation before Extraction, and resets the state. Saving first
 * bumps the version of every edited stage and then writes the shared model. Stage view models come
 * from the container and report each edit through a callback that sets the unsaved mark.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Models;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Services;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IFileService _fileService;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// A new file both refreshes Title and re-checks whether SaveCommand may run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private TestFileModel? _currentTestFile;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private bool _hasUnsavedChanges;

    [ObservableProperty]
    private string? _message;

    public ObservableCollection<StageViewModel> Stages { get; } = new();

    /// <summary>
    /// For example, an edited tests.json gives "tests.json* - Integration Test Viewer".
    /// </summary>
    public string Title => CurrentTestFile == null
        ? "Integration Test Viewer"
        : $"{Path.GetFileName(CurrentTestFile.FilePath)}{(HasUnsavedChanges ? "*" : "")} - Integration Test Viewer";

    public MainWindowViewModel(IFileService fileService, IServiceProvider serviceProvider)
    {
        _fileService = fileService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// A missing file or malformed JSON shows a message and keeps the open file as it was.
    /// </summary>
    public async Task OpenAsync(string filePath)
    {
        TestFileModel? testFile;
        try
        {
            testFile = await _fileService.LoadTestFileAsync(filePath);
        }
        catch (FormatException ex)
        {
            Message = ex.Message;
            return;
        }

        if (testFile == null)
        {
            Message = $"File not found: {filePath}";
            return;
        }

        // Stages are replaced only after a load succeeds, so a failed open leaves the previous
        // stages in place.
        CurrentTestFile = testFile;
        Stages.Clear();
        if (testFile.Stages?.Validation != null) Stages.Add(CreateStage("Validation", testFile.Stages.Validation));
        if (testFile.Stages?.Extraction != null) Stages.Add(CreateStage("Extraction", testFile.Stages.Extraction));
        AfterLoadOrSave();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync() => SaveAsAsync(CurrentTestFile!.FilePath!);

    private bool CanSave() => CurrentTestFile != null;

    public async Task SaveAsAsync(string filePath)
    {
        if (CurrentTestFile == null) return;

        // Versions are bumped before writing so that the written file carries the new numbers.
        foreach (var stage in Stages) stage.IncrementVersionIfDirty();
        try
        {
            await _fileService.SaveTestFileAsync(CurrentTestFile, filePath);
        }
        catch (Exception ex)
        {
            Message = ex.Message;
            return;
        }
        AfterLoadOrSave();
    }

    private StageViewModel CreateStage(string name, StageModel model) =>
        _serviceProvider.GetRequiredService<StageViewModel>().Initialize(name, model, () => HasUnsavedChanges = true, this);

    /// <summary>
    /// Clears the unsaved mark and lets every case's status icon follow its stage's Version.
    /// </summary>
    private void AfterLoadOrSave()
    {
        HasUnsavedChanges = false;
        Message = null;
        // Title is raised explicitly because a save-as changes the file's path without
        // CurrentTestFile being reassigned, and HasUnsavedChanges may already be false.
        OnPropertyChanged(nameof(Title));
        foreach (var testCase in Stages.SelectMany(stage => stage.TestCases))
            testCase.RaisePropertyChanged(nameof(CurrentTestFile));
    }
}
