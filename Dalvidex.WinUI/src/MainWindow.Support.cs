/*
 * A small helper the main window's pieces call: the stacking position just above the current
 * selection, where a freshly cut element goes.
 */

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// The model index just above the topmost selected element, so a new element lands over what
    /// was selected; the top of the stack when nothing is selected.
    /// </summary>
    private int AboveSelection()
    {
        if (_editModel is not { } model) return 0;
        int top = -1;
        for (int index = 0; index < model.Elements.Count; index++)
        {
            if (_selected.Contains(model.Elements[index].Id)) top = index;
        }
        return top < 0 ? model.Elements.Count : top + 1;
    }
}
