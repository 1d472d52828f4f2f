/*
 * Holds before-and-after pairs of elements. On undo or redo it passes the chosen side of each pair
 * to the model's Replace, in the order the pairs were given.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// An <see cref="IEditAction"/> that swaps one or more elements in the model between an
/// old and a new <see cref="LayoutElement"/> value; undo puts "before" back.
/// </summary>
/// <remarks>
/// Each value is applied only while an element with its id is still in the model.
/// </remarks>
public sealed class ElementReplaceAction(
    LayoutEditModel model,
    IEnumerable<(LayoutElement Before, LayoutElement After)> items) : IEditAction
{
    private readonly LayoutEditModel _model = model ?? throw new ArgumentNullException(nameof(model));
    private readonly List<(LayoutElement Before, LayoutElement After)> _items = [.. items ?? throw new ArgumentNullException(nameof(items))];

    public int Count => _items.Count;

    public void Undo() => Apply(useBefore: true);
    public void Redo() => Apply(useBefore: false);

    private void Apply(bool useBefore)
    {
        foreach ((LayoutElement before, LayoutElement after) in _items)
        {
            LayoutElement target = useBefore ? before : after;
            // The model is searched by the target's Id, so a pair whose element is no longer in
            // the model is skipped and nothing is applied for it.
            if (_model.IndexOf(target.Id) >= 0)
            {
                _model.Replace(target);
            }
        }
    }
}
