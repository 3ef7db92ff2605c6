using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Models;
using Newtonsoft.Json.Linq; // Required for JObject / JToken
using System.Collections.ObjectModel; // Required for ObservableCollection<TestCaseViewModel>
using Newtonsoft.Json; // Added for JsonReaderException

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels
{
    public partial class StageViewModel : ViewModelBase
    {
        private readonly IServiceProvider _serviceProvider;
        private StageModel _model; // Reference to the underlying model part
        private Action _setDirtyAction; // Callback from parent MainWindowViewModel
        private MainWindowViewModel _mainWindowViewModel;
        private bool _isStructurallyDirty = false; // Flag for stage-level changes needing version increment

        [ObservableProperty]
        private string _name = string.Empty;

        // Directly delegate properties to the model
        public string SystemInstruction
        {
            get => _model.SystemInstruction;
            set
            {
                if (_model.SystemInstruction != value)
                {
                    _model.SystemInstruction = value;
                    OnPropertyChanged(nameof(SystemInstruction));
                    SetDirtyAndTrackStructure(); // Mark dirty and structural change
                }
            }
        }

        public string Prompt
        {
            get => _model.Prompt;
            set
            {
                if (_model.Prompt != value)
                {
                    _model.Prompt = value;
                    OnPropertyChanged(nameof(Prompt));
                    SetDirtyAndTrackStructure(); // Mark dirty and structural change
                }
            }
        }

        public float Temperature
        {
            get => _model.Temperature;
            set
            {
                if (_model.Temperature != value)
                {
                    _model.Temperature = value;
                    OnPropertyChanged(nameof(Temperature));
                    // Exact float comparison, so any difference in the stored value counts as an
                    // edit.
                    SetDirtyAndTrackStructure(); // Mark dirty and structural change
                }
            }
        }

        public string? OutputSchema
        {
            get => _model.OutputSchema?.ToString(Formatting.Indented);
            set
            {
                // Stays null for blank or unparsable text, so either input clears the schema.
                JObject? newSchemaToken = null;
                bool parseSuccess = true;

                try
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Attempt to parse the new value
                        newSchemaToken = JObject.Parse(value);
                    }
                    // If value is null or empty, newSchemaToken remains null.
                }
                catch (JsonReaderException)
                {
                    // Log a warning if parsing fails.
                    parseSuccess = false;
                    // If the model had no schema either, the comparison below finds no change, yet
                    // the view still holds the bad text; the second branch refreshes it anyway.
                    Console.WriteLine($"Warning: Invalid JSON entered for OutputSchema in stage '{Name}'. Clearing schema.");
                    // On parse failure, we intend to set the schema to null.
                }

                // Check if the model's schema is different from the new token.
                // JToken.DeepEquals handles null comparisons (null == null is true).
                if (!JToken.DeepEquals(_model.OutputSchema, newSchemaToken))
                {
                    // Reached only when the content differs, so re-entering equal JSON with other
                    // spacing leaves the file unchanged.
                    _model.OutputSchema = newSchemaToken; // Null when the input was empty or invalid
                    // The getter re-serializes indented, so the typed text is replaced by the
                    // normalized form, e.g. {"a":1} comes back spread over lines.
                    OnPropertyChanged(nameof(OutputSchema)); // Refresh the view with the normalized value
                    SetDirtyAndTrackStructure(); // Mark dirty and structural change
                }
                else if (!parseSuccess)
                {
                    // If parsing failed, we still need to update the UI if its text was different from the model.
                    // This ensures the TextBox shows "" (or whatever _model.OutputSchema?.ToString() is at that point).
                    OnPropertyChanged(nameof(OutputSchema));
                }
            }
        }

        /// <summary>
        /// Changes only through IncrementVersionIfDirty.
        /// </summary>
        public int Version => _model.Version; // Expose for potential display/logic

        public string Model
        {
            get => _model.Model;
            set
            {
                if (_model.Model != value)
                {
                    _model.Model = value;
                    OnPropertyChanged(nameof(Model));
                    SetDirtyAndTrackStructure(); // Mark dirty and structural change
                }
            }
        }


        // ObservableCollection for ViewModels that wrap the underlying Model's List
        [ObservableProperty]
        private ObservableCollection<TestCaseViewModel> _testCases = new ObservableCollection<TestCaseViewModel>();

        /// <summary>
        /// _model stays null until Initialize runs; reading any delegated property before then
        /// throws.
        /// </summary>
        public StageViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // Model and Name are set via Initialize
        }

        // Initialization method called by MainWindowViewModel
        public StageViewModel Initialize(string name, StageModel model, Action setDirtyAction, MainWindowViewModel mainWindowViewModel)
        {
            Name = name;
            _model = model;
            _setDirtyAction = setDirtyAction;
            _mainWindowViewModel = mainWindowViewModel;
            _isStructurallyDirty = false; // Initial state for a new/loaded stage
            LoadTestCases(); // Populate observable collections
            return this; // For fluent chaining if needed
        }

        private void LoadTestCases()
        {
            // Clearing first keeps a repeated Initialize from duplicating entries; a null Tests or
            // Cases leaves the list empty.
            TestCases.Clear();

            if (_model.Tests?.Cases != null) 
            {
                foreach (TestCaseModel testCaseModel in _model.Tests.Cases)
                {
                    TestCaseViewModel testCaseViewModel = _serviceProvider.GetRequiredService<TestCaseViewModel>();
                    // Pass 'this' (current StageViewModel instance) to the TestCaseViewModel
                    testCaseViewModel.Initialize(testCaseModel, this, _mainWindowViewModel);
                    TestCases.Add(testCaseViewModel);
                }
            }
        }
        // --- Commands ---
        [RelayCommand]
        private void AddTestCase()
        {
            var newTestCaseModel = new TestCaseModel
            {
                Id = "<Enter ID>",
                InputImageUrl = "<Enter Image URL>",
                ExpectedOutputs = new List<string> { "{}" }
            };

            // Creates missing containers so a case can be added to a stage loaded without tests.
            _model.Tests ??= new TestsModel();
            _model.Tests.Cases ??= new List<TestCaseModel>();

            // Both lists append, so model order and view order stay the same.
            _model.Tests.Cases.Add(newTestCaseModel); // Add to model first
            
            TestCaseViewModel newTestCaseVM = _serviceProvider.GetRequiredService<TestCaseViewModel>();
            newTestCaseVM.Initialize(newTestCaseModel, this, _mainWindowViewModel); // Pass current StageViewModel instance
            TestCases.Add(newTestCaseVM);
            // Adding or removing a case marks the file dirty but not structural, so Version is not
            // raised for it.
            _setDirtyAction?.Invoke(); // Mark dirty
        }

        [RelayCommand(CanExecute = nameof(CanDeleteTestCase))]
        private void DeleteTestCase(object? parameter)
        {
            if (parameter is not TestCaseViewModel testCaseToDelete || _model.Tests?.Cases == null)
            {
                return;
            }
            // Only the first corresponding model is removed; if none matches, the view entry is
            // kept so both lists stay in step.
            var modelToDelete = _model.Tests.Cases.FirstOrDefault(m => testCaseToDelete.CorrespondsToModel(m));
            if (modelToDelete != null)
            {
                _model.Tests.Cases.Remove(modelToDelete);
                TestCases.Remove(testCaseToDelete);
                _setDirtyAction?.Invoke(); // Mark dirty
            }
        }

        /// <summary>
        /// Checks only the type; whether the case belongs to this stage is checked when the command
        /// runs.
        /// </summary>
        private bool CanDeleteTestCase(object? parameter) => parameter is TestCaseViewModel;

        /// <summary>
        /// However many edits occurred, Version rises by one per call while the flag is set, e.g. 3
        /// becomes 4.
        /// </summary>
        public void IncrementVersionIfDirty()
        {
            if (_isStructurallyDirty)
            {
                _model.Version++;
                OnPropertyChanged(nameof(Version));
                _isStructurallyDirty = false; // Reset for next save cycle
            }
        }

        /// <summary>
        /// Clears the flag without raising Version; calling this before IncrementVersionIfDirty
        /// skips the increment.
        /// </summary>
        public void ResetDirtyFlag() // Called when file is saved
        {
            _isStructurallyDirty = false;
        }

        // Method for child TestCaseViewModel to call when its data changes
        public void NotifyTestCaseChanged(TestCaseViewModel changedViewModel)
        {
            // Test-case edits mark the file dirty but never set the structural flag.
            _setDirtyAction?.Invoke();
        }

        private void SetDirtyAndTrackStructure()
        {
            _setDirtyAction?.Invoke();
            _isStructurallyDirty = true;
        }
    }
}
