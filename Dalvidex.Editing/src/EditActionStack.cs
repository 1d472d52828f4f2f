/*
 * The editor's undo and redo history. Steps are pushed after the change is made; Undo hands the
 * newest step back and keeps it for Redo, and a new push forgets what could be redone. Past the
 * capacity the oldest step is dropped.
 */
namespace Dalvidex.Editing;

/// <summary>The undo and redo history of one editor, holding at most <c>capacity</c> steps.</summary>
public sealed class EditActionStack
{
    private readonly int _capacity;
    private readonly LinkedList<IEditAction> _undo = new();
    private readonly Stack<IEditAction> _redo = new();

    public EditActionStack(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>Record a step that has already been made; anything that could be redone is forgotten.</summary>
    public void Push(IEditAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _undo.AddLast(action);
        if (_undo.Count > _capacity)
        {
            _undo.RemoveFirst();
        }

        _redo.Clear();
    }

    /// <summary>Undo the newest step; false when there is nothing to undo.</summary>
    public bool Undo()
    {
        if (_undo.Last is not { } last)
        {
            return false;
        }

        _undo.RemoveLast();
        last.Value.Undo();
        _redo.Push(last.Value);
        return true;
    }

    /// <summary>Redo the step undone last; false when there is nothing to redo.</summary>
    public bool Redo()
    {
        if (!_redo.TryPop(out var action))
        {
            return false;
        }

        action.Redo();
        _undo.AddLast(action);
        return true;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>
    /// Start the history afresh from <paramref name="model"/> as it stands now, and record the
    /// edits the model commits itself (<see cref="LayoutEditModel.Commit"/>,
    /// <see cref="LayoutEditModel.ModifyAs"/>) as steps of this history.
    /// </summary>
    public void ResetToCurrent(LayoutEditModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        Clear();
        model.History = this;
    }
}
