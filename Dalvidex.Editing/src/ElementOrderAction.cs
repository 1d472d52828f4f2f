/*
 * Records the draw order before and after a change and hands one or the other to the model's
 * Reorder on undo and redo.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>An undoable change to the draw stack, before and after held as full orders rather than a single element's own old/new rank, so a multi-select move restores as one unit.</summary>
public sealed class ElementOrderAction(LayoutEditModel model, IEnumerable<string> before, IEnumerable<string> after) : IEditAction
{
    private readonly LayoutEditModel _model = model ?? throw new ArgumentNullException(nameof(model));
    /// <summary>
    /// The sequences are copied into lists here, so later changes to the caller's collections don't
    /// alter what undo restores.
    /// </summary>
    private readonly List<string> _before = [.. before ?? throw new ArgumentNullException(nameof(before))];
    private readonly List<string> _after = [.. after ?? throw new ArgumentNullException(nameof(after))];

    public void Undo() => _model.Reorder(_before);
    public void Redo() => _model.Reorder(_after);
}
