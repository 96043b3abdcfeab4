/*
 * An edit that can be undone and redone, labelled by Name.
 */
namespace Choreo.App.Avalonia.Undo;

public interface IUndoableAction
{
    string Name { get; }

    void Undo();

    void Redo();
}
