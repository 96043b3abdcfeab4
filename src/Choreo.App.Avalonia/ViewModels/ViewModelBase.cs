using ReactiveUI;

namespace Choreo.App.Avalonia.ViewModels;

/// <summary>
/// Base class for ViewModels.
/// Inherits from <see cref="ReactiveUI.ReactiveObject"/> to provide reactive properties and change notifications.
/// </summary>
public class ViewModelBase : ReactiveObject
{
}
