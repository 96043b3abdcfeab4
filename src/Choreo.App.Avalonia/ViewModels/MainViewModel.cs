/*
 * Exposes a fixed greeting string as a read-only property of a reactive view model.
 */
using System.Runtime.CompilerServices;
using ReactiveUI;

namespace Choreo.App.Avalonia.ViewModels;

public class MainViewModel : ViewModelBase
{
    public string Greeting => "Welcome to Avalonia!";
}
