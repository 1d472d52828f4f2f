/*
 * Pairs a layout element with the framework element drawing it. Both stay fixed once constructed,
 * while the optional glow can be assigned or replaced later.
 */
using Microsoft.UI.Xaml;
using Dalvidex.Layout;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// A layout element together with the framework element drawing it, so the editor
/// can follow a drag or a resize without rebuilding the whole scene.
/// </summary>
internal sealed class PlacedElement
{
    public PlacedElement(LayoutElement element, FrameworkElement visual)
    {
        Element = element;
        Visual = visual;
    }

    public LayoutElement Element { get; }
    public FrameworkElement Visual { get; }

    /// <summary>The element's spot of light, for moving it when the element moves.</summary>
    public CabinetGlow? Glow { get; set; }
}
