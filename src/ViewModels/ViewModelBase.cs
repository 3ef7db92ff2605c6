/*
 * Abstract base giving view models property change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;

public abstract class ViewModelBase : ObservableObject;
