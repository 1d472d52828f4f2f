/*
 * Records elements added to or removed from the draw list, each with the index it had in the list
 * (taken before any of them was removed, or where each was inserted). Inserting goes in ascending
 * index order, so every element lands back in its own slot; removal finds elements by id.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// An undoable insertion (<paramref name="added"/> true) or deletion of one or more elements,
/// made as one step.
/// </summary>
public sealed class ElementAddRemoveAction(
    LayoutEditModel model,
    IEnumerable<(int Index, LayoutElement Element)> items,
    bool added) : IEditAction
{
    private readonly LayoutEditModel _model = model ?? throw new ArgumentNullException(nameof(model));
    private readonly List<(int Index, LayoutElement Element)> _items =
        [.. (items ?? throw new ArgumentNullException(nameof(items))).OrderBy(item => item.Index)];

    public void Undo()
    {
        if (added)
        {
            RemoveAll();
        }
        else
        {
            InsertAll();
        }
    }

    public void Redo()
    {
        if (added)
        {
            InsertAll();
        }
        else
        {
            RemoveAll();
        }
    }

    private void InsertAll()
    {
        foreach (var (index, element) in _items)
        {
            _model.Insert(index, element);
        }
    }

    private void RemoveAll()
    {
        foreach (var (_, element) in _items)
        {
            _model.Remove(element.Id);
        }
    }
}
