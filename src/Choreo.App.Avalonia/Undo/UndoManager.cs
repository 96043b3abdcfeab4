namespace Choreo.App.Avalonia.Undo;

/// <summary>Undo / redo history of the edits made in the window.</summary>
public sealed class UndoManager
{
    private readonly Stack<IUndoableAction> _undoStack = new();
    private readonly Stack<IUndoableAction> _redoStack = new();

    public bool CanUndo => _undoStack.Count > 0;

    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>Records an edit that has already been applied; what could be redone is dropped.</summary>
    public void Push(IUndoableAction action)
    {
        _undoStack.Push(action);
        // A new edit branches history, and the old undone edits no longer fit the current state.
        _redoStack.Clear();
    }

    public void Undo()
    {
        if (!CanUndo)
        {
            return;
        }

        // If Undo throws, the popped action ends up in neither stack.
        var action = _undoStack.Pop();
        action.Undo();
        _redoStack.Push(action);
    }

    public void Redo()
    {
        if (!CanRedo)
        {
            return;
        }

        var action = _redoStack.Pop();
        action.Redo();
        _undoStack.Push(action);
    }

    public void Clear()
    {
        _undoStack.Clear();
        _redoStack.Clear();
    }
}
