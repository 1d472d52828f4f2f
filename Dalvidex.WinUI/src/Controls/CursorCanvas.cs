/*
 * Exposes the canvas's protected pointer cursor to outside code: one call installs a system cursor
 * of a given shape, and the other removes it.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Dalvidex.WinUI.Controls;

/// <summary>
/// A Canvas subclass that allows applying a <see cref="InputCursor"/> to its own
/// <see cref="UIElement.ProtectedCursor"/>.
/// </summary>
public sealed class CursorCanvas : Canvas
{
    /// <summary>
    /// Sets the full protected cursor.
    /// </summary>
    public void SetCursor(InputSystemCursorShape shape)
    {
        ProtectedCursor = InputSystemCursor.Create(shape);
    }

    /// <summary>
    /// Clears the cursor so the default cursor applies again.
    /// </summary>
    public void ClearCursor()
    {
        // Null drops the override instead of choosing another shape.
        ProtectedCursor = null;
    }
}
