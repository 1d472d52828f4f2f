/*
 * Two small helpers the main window's pieces call: tying a WinRT picker to this window, which an
 * unpackaged desktop app must do before the picker can show, and the stacking position just above
 * the current selection, where a freshly cut element goes.
 */
using WinRT.Interop;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>Ties a WinRT picker to this window's handle, as the closure form in MainWindow.13 does.</summary>
    private void InitWithParent(object picker) => InitializeWithWindow.Initialize(picker, WindowHandle);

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
