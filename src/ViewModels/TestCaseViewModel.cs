/*
 * Wraps one TestCaseModel for editing and running, writing edits straight into that model and
 * telling the parent StageViewModel after each change. Initialize must be called right after
 * construction, because every model-backed property and status check reads the model, the stage
 * and the main window view model that it stores. Image loads and test runs each replace a
 * CancellationTokenSource on every call. Any earlier call still awaiting then sees its token
 * cancelled and drops its result. A finished run is stored in the model's LastPassed, mirrored
 * into observable properties, and compared with the stage version to choose the status icon.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Models;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Services;
using Platform.DocumentImages.VertexAi.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;

public partial class TestCaseViewModel : ViewModelBase
{
    /// <summary>
    /// The model being edited; it stays null until Initialize runs, so reading Id or InputImageUrl
    /// before then fails.
    /// </summary>
    private TestCaseModel _model;
    private StageViewModel _parentStage;
    private readonly IImageLoaderService _imageLoaderService;
    private readonly ITestRunnerService _testRunnerService;
    private MainWindowViewModel _mainWindowViewModel;
    /// <summary>
    /// Replaced on each image load. The token is never handed to the loader, so a superseded load
    /// still finishes, but its bitmap and errors are ignored.
    /// </summary>
    private CancellationTokenSource _loadImageCts;
    /// <summary>
    /// Replaced on each test run; as with image loading, the token only marks an earlier run's
    /// outcome as stale and is not passed to the runner.
    /// </summary>
    private CancellationTokenSource _runTestCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private Bitmap _image;

    [ObservableProperty]
    private bool _isLoadingImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImageErrorMessage))]
    private string _imageErrorMessage;

    [ObservableProperty]
    private ObservableCollection<string> _expectedOutputs = new();

    /// <summary>
    /// Selecting an output copies it into EditingExpectedOutput, so edits happen on a separate
    /// string until UpdateSelectedOutput commits them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateSelectedOutputCommand))]
    [NotifyPropertyChangedFor(nameof(IsExpectedOutputSelected))]
    private string _selectedExpectedOutput;

    [ObservableProperty]
    private string _editingExpectedOutput;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTestNotRunning))]
    private bool _isTestRunning;

    [ObservableProperty]
    private string _testResultIcon;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTestResultMessage))]
    private string _testResultMessage;

    /// <summary>
    /// The LastPassed fields mirror the model's LastPassed record, and each is set in Initialize
    /// and after every completed run.
    /// </summary>
    [ObservableProperty]
    private int? _lastPassedVersion;

    [ObservableProperty]
    private DateTimeOffset? _lastPassedAt;

    [ObservableProperty]
    private bool? _lastPassedIsSuccess;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTestDisplayStatusIcon))]
    private string _testDisplayStatusIcon;

    [ObservableProperty]
    private string _lastPassedValue;

    /// <summary>
    /// Switches the view between editing the test case and showing the last stored output;
    /// IsEditingTestCase is simply its inverse.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingTestCase))]
    private bool _isShowingLastPassedValue;


    public bool HasTestResultMessage => !string.IsNullOrEmpty(TestResultMessage);
    public bool HasTestDisplayStatusIcon => !string.IsNullOrEmpty(TestDisplayStatusIcon);
    public bool IsTestNotRunning => !IsTestRunning;
    public bool IsEditingTestCase => !IsShowingLastPassedValue;
    public bool HasLastPassedValue => !string.IsNullOrEmpty(LastPassedValue);
    public bool HasImage => Image != null;
    public bool HasImageErrorMessage => !string.IsNullOrEmpty(ImageErrorMessage);
    public bool IsExpectedOutputSelected => SelectedExpectedOutput != null;

    // Expose Last Passed info directly for binding convenience
    public string LastPassedDisplay
    {
        get
        {
            // LastPassedDisplay is computed and not tracked by the toolkit, so callers raise its
            // change by hand after setting the fields. For version 3 it reads "Last passed: v3 at
            // " followed by the local time as yyyy-MM-dd HH:mm:ss, with an empty time part if
            // LastPassedAt is null.
            if (!LastPassedVersion.HasValue)
            {
                return "Last passed: Never";
            }

            return $"Last passed: v{LastPassedVersion} at {LastPassedAt?.LocalDateTime:yyyy-MM-dd HH:mm:ss}";
        }
    }

    // --- Model Properties ---
    public string Id {
        get => _model.Id;
        set
        {
            // This SetProperty overload writes the value into the model through the lambda and
            // returns true only when the value differs, so the stage is notified and status reset
            // only on a real change.
            if (SetProperty(_model.Id, value, _model, (m, v) => m.Id = v))
            {
                _parentStage.NotifyTestCaseChanged(this);
                ResetTestStatus();
            }
        }
    }

    public string InputImageUrl
    {
        get => _model.InputImageUrl;
        set
        {
            if (SetProperty(_model.InputImageUrl, value, _model, (m, v) => m.InputImageUrl = v))
            {
                ResetTestStatus();
                RunTestCommand.NotifyCanExecuteChanged(); // CanRunTest reads the URL
                // The returned task is discarded; LoadImageAsync catches its own exceptions and
                // reports them through ImageErrorMessage.
                LoadImageAsync(); // Fire and forget
            }
        }
    }

    public bool CorrespondsToModel(TestCaseModel modelToCompare)
    {
        // Compares identity, not content, so a different model object with the same Id does not
        // match.
        return ReferenceEquals(_model, modelToCompare);
    }

    public TestCaseViewModel(IImageLoaderService imageLoaderService, ITestRunnerService testRunnerService)
    {
        _imageLoaderService = imageLoaderService;
        _testRunnerService = testRunnerService;

        // LastPassedValue has no generated dependents, so this handler raises HasLastPassedValue
        // and refreshes the show-last-value command whenever it changes.
        this.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(LastPassedValue))
            {
                OnPropertyChanged(nameof(HasLastPassedValue));
                ShowLastPassedValueCommand.NotifyCanExecuteChanged(); // Update button state
            }
        };
    }

    public TestCaseViewModel Initialize(TestCaseModel model, StageViewModel parent, MainWindowViewModel mainWindowViewModel)
    {
        _model = model; // Assign model directly
        _parentStage = parent;
        _mainWindowViewModel = mainWindowViewModel;

        // The view model holds its own copy of the list, which is why the add, delete and update
        // commands change both this collection and the model's list.
        ExpectedOutputs = new ObservableCollection<string>(_model.ExpectedOutputs ?? new List<string>());

        // Initialize Last Passed properties from model
        LastPassedVersion = _model.LastPassed?.OnVersion;
        LastPassedAt = _model.LastPassed?.At;
        LastPassedValue = _model.LastPassed?.Value;
        LastPassedIsSuccess = _model.LastPassed?.IsSuccess;
        // Raised once, after all four LastPassed fields are set, so the display text is read only
        // when it is complete.
        OnPropertyChanged(nameof(LastPassedDisplay)); // Notify display changed

        // Status and image loading come last because both read the model, stage and window
        // references assigned above.
        UpdateDisplayStatus(); // Set initial display status
        LoadImageAsync();
        return this;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e); // Important to call base first

        // The view model has no CurrentTestFile property of its own. That name only arrives when
        // another object raises it through RaisePropertyChanged, and the icon is then recomputed
        // against the new file.
        if (e.PropertyName == nameof(MainWindowViewModel.CurrentTestFile))
        {
            UpdateDisplayStatus();
        }
    }

    partial void OnSelectedExpectedOutputChanged(string value)
    {
        EditingExpectedOutput = value;
    }

    private void UpdateDisplayStatus()
    {
        // No icon is shown when the test has never run or no test file is loaded.
        if (_model.LastPassed == null || _mainWindowViewModel?.CurrentTestFile == null)
        {
            TestDisplayStatusIcon = null;
            return;
        }

        // With stage version 4, a run recorded on version 4 shows a tick or a cross according to
        // IsSuccess, while a run recorded on version 3 shows "?" whatever its outcome.
        if (LastPassedVersion == _parentStage.Version)
        {
            // Latest pass was on the current version
            TestDisplayStatusIcon = LastPassedIsSuccess == true ? "✔️" : "❌";
        }
        else
        {
            // Passed on a previous version
            TestDisplayStatusIcon = "?"; // Indicate it needs re-running for the current version
        }
    }


    private async Task LoadImageAsync()
    {
        _loadImageCts?.Cancel();
        _loadImageCts = new CancellationTokenSource();
        var token = _loadImageCts.Token;

        // Image and error are cleared before the URL check, so a blank URL never leaves an earlier
        // image on screen.
        Image = null;
        ImageErrorMessage = null; // Clear previous error
        if (string.IsNullOrWhiteSpace(InputImageUrl))
        {
            IsLoadingImage = false;
            return;
        }

        IsLoadingImage = true;
        try
        {
            var bitmap = await _imageLoaderService.LoadImageFromUrlAsync(InputImageUrl);
            // A newer load may have started during the await; in that case this bitmap is dropped.
            if (!token.IsCancellationRequested)
            {
                Image = bitmap;
                // A null bitmap from the loader counts as a failure and gets a message instead of
                // an empty view.
                if (Image == null && !string.IsNullOrWhiteSpace(InputImageUrl))
                {
                    ImageErrorMessage = "Failed to load image (invalid URL or format?).";
                }
                else
                {
                    ImageErrorMessage = null; // Clear error on success
                }
            }
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
            {
                ImageErrorMessage = $"Error loading image: {ex.Message}";
            }
        }
        finally
        {
            // Only the newest load clears the loading flag; a superseded call leaves it to the
            // call that replaced it.
            if (!token.IsCancellationRequested)
            {
                IsLoadingImage = false;
            }
        }
    }

    [RelayCommand]
    private void AddExpectedOutput()
    {
        // New entries start as the placeholder "{}" and are appended to both the view collection
        // and the model list, creating the model list if it is null.
        var newOutput = "{}";
        ExpectedOutputs.Add(newOutput);
        _model.ExpectedOutputs ??= new List<string>();
        _model.ExpectedOutputs.Add(newOutput);
        _parentStage.NotifyTestCaseChanged(this);
        ResetTestStatus();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteExpectedOutput))]
    private void DeleteExpectedOutput(string outputToDelete)
    {
        // Matching is by string equality, so when two outputs have the same text, Remove drops the
        // first matching entry in each list.
        if (outputToDelete == null || !ExpectedOutputs.Contains(outputToDelete)) return;

        ExpectedOutputs.Remove(outputToDelete);
        _model.ExpectedOutputs?.Remove(outputToDelete);
        _parentStage.NotifyTestCaseChanged(this);
        SelectedExpectedOutput = null;
        ResetTestStatus();
    }

    private bool CanDeleteExpectedOutput(string outputToDelete) => outputToDelete != null;

    [RelayCommand(CanExecute = nameof(CanUpdateSelectedOutput))]
    private void UpdateSelectedOutput()
    {
        if (SelectedExpectedOutput == null || EditingExpectedOutput == null) return;
        var modelOutputs = _model.ExpectedOutputs;
        if (modelOutputs == null) return;

        // IndexOf returns the first equal string, so with duplicate texts the first occurrence is
        // the one edited. The model position is found by value, and if the model lacks the text,
        // the view position is used instead.
        var selectedIndex = ExpectedOutputs.IndexOf(SelectedExpectedOutput);
        var modelIndex = modelOutputs.IndexOf(SelectedExpectedOutput);
        if (selectedIndex < 0) return;

        if (modelIndex < 0)
        {
            // When the view position lies beyond the model list, only the view collection is
            // changed and the test status is left as it is.
            if (selectedIndex >= modelOutputs.Count)
            {
                ExpectedOutputs[selectedIndex] = EditingExpectedOutput;
                _parentStage.NotifyTestCaseChanged(this);
                SelectedExpectedOutput = null;
                return;
            }

            modelIndex = selectedIndex;
        }

        if (modelIndex < 0 || modelIndex >= modelOutputs.Count) return;

        // The view collection is written at the model's index, so the two lists are expected to
        // stay in the same order.
        modelOutputs[modelIndex] = EditingExpectedOutput;
        _parentStage.NotifyTestCaseChanged(this);
        ExpectedOutputs[modelIndex] = EditingExpectedOutput;
        SelectedExpectedOutput = null;
        ResetTestStatus();
    }

    private bool CanUpdateSelectedOutput() => IsExpectedOutputSelected;

    [RelayCommand(CanExecute = nameof(CanRunTest))]
    private async Task RunTestAsync()
    {
        _runTestCts?.Cancel();
        _runTestCts = new CancellationTokenSource();
        var token = _runTestCts.Token;

        IsTestRunning = true;
        TestResultIcon = null;
        TestResultMessage = "Running test...";
        IsShowingLastPassedValue = false;
        TestRunResult runResult = null;

        try
        {
            // A stage named "Validation", in any letter case, uses the validation prompt; every
            // other stage name uses extraction.
            var promptType = _parentStage.Name.Equals("Validation", StringComparison.OrdinalIgnoreCase) ? PromptType.Validation : PromptType.Extraction;
            if (_mainWindowViewModel.CurrentTestFile == null)
                throw new InvalidOperationException("Current test file is not loaded.");

            runResult = await _testRunnerService.RunTestAsync(this, _parentStage, _mainWindowViewModel.CurrentTestFile, promptType);

            // A run superseded by a newer one during the await does not overwrite LastPassed.
            if (token.IsCancellationRequested)
            {
                TestResultMessage = "Test cancelled.";
                return;
            }

            // Store the result in the model
            _model.LastPassed = new LastPassedModel
            {
                OnVersion = _parentStage.Version,
                At = DateTimeOffset.Now,
                IsSuccess = runResult.IsSuccess,
                Value = runResult.ActualOutput // AI Output
            };
            // Update ViewModel properties
            LastPassedVersion = _model.LastPassed.OnVersion;
            LastPassedAt = _model.LastPassed.At;
            LastPassedValue = _model.LastPassed.Value;
            LastPassedIsSuccess = _model.LastPassed.IsSuccess;
            OnPropertyChanged(nameof(LastPassedDisplay)); // Notify display changed

            if (runResult.IsSuccess)
            {
                TestResultIcon = "✔️";
                TestResultMessage = "Test Passed!";
            }
            else
            {
                TestResultIcon = "❌";
                var errorSummary = runResult.ErrorMessage ?? "Unknown error";
                // A 450-character error is cut to its first 300 characters plus "...", so the
                // message holds 303 characters after the prefix.
                const int maxMessageLength = 300;
                if (errorSummary.Length > maxMessageLength) errorSummary = errorSummary.Substring(0, maxMessageLength) + "...";
                TestResultMessage = $"Test Failed: {errorSummary}";
            }
        }
        catch (OperationCanceledException)
        {
            TestResultMessage = "Test cancelled.";
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
            {
                TestResultIcon = "❌";
                TestResultMessage = $"Test Error: {ex.Message}";
            }
            else
            {
                TestResultMessage = "Test cancelled.";
            }
        }
        finally
        {
            // The early return for a cancelled run also passes through here. The running flag,
            // stage notification and icon update are left to the newest run only.
            if (!token.IsCancellationRequested)
            {
                IsTestRunning = false;
                _parentStage.NotifyTestCaseChanged(this);
                UpdateDisplayStatus(); // Update status icon after run
            }
        }
    }

    /// <summary>
    /// Running needs no run in progress, a non-blank image URL and a loaded test file.
    /// </summary>
    private bool CanRunTest() =>
        !IsTestRunning && !string.IsNullOrWhiteSpace(InputImageUrl) && _mainWindowViewModel?.CurrentTestFile != null;

    /// <summary>
    /// Clears only the transient result of the latest run and returns to editing; the stored
    /// LastPassed data is kept and the icon recomputed from it.
    /// </summary>
    private void ResetTestStatus()
    {
        TestResultIcon = null;
        TestResultMessage = null;
        IsShowingLastPassedValue = false;
        UpdateDisplayStatus();
    }

    [RelayCommand(CanExecute = nameof(CanShowLastPassedValue))]
    private void ShowLastPassedValue()
    {
        IsShowingLastPassedValue = true;
    }

    private bool CanShowLastPassedValue() => HasLastPassedValue;

    [RelayCommand]
    private void HideLastPassedValue()
    {
        IsShowingLastPassedValue = false;
    }

    /// <summary>
    /// Lets other objects raise a change by name on this view model, which is how CurrentTestFile
    /// changes reach OnPropertyChanged above.
    /// </summary>
    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }
}
