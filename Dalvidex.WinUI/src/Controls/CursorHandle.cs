/*
 * Two content controls that take no keyboard focus and show a system pointer shape by setting
 * their protected cursor: one takes its shape from callers at any time, and the other fixes a
 * west-east resize shape once, when it is constructed.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Dalvidex.WinUI.Controls;

/// <summary>
/// Handle control whose cursor shape can be set.
/// </summary>
public sealed class CursorHandle : ContentControl
{
    public CursorHandle()
    {
        // Keeps the handle out of the tab order, so keyboard navigation skips it.
        IsTabStop = false;
    }

    /// <summary>
    /// Sets the native cursor shape (maps to InputSystemCursor).
    /// </summary>
    public void SetCursor(InputSystemCursorShape shape)
    {
        var cur = InputSystemCursor.Create(shape);
        ProtectedCursor = cur;
    }
}

/// <summary>
/// Strip that always shows a west-east resize cursor.
/// </summary>
public sealed class SplitterStrip : ContentControl
{
    public SplitterStrip()
    {
        var cur = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        ProtectedCursor = cur;
        IsTabStop = false;
    }
}
