/*
 * The answers to the unsaved-changes prompt: save first, discard the changes, or cancel.
 */
namespace Choreo.App.Avalonia.Views;

public enum UnsavedChangesResult
{
    Save,
    Discard,
    Cancel
}
