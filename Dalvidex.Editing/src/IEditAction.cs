namespace Dalvidex.Editing;

/// <summary>
/// One undoable step of the layout editor, recorded after the change is made: undo puts the
/// layout back as it was before the step, redo makes the step again.
/// </summary>
public interface IEditAction
{
    void Undo();

    void Redo();
}
