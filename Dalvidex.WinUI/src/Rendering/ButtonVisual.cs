using Dalvidex.Layout;
using Microsoft.UI.Xaml;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// One button reduced to what the renderer needs: the element, its lamp tint, its glow
/// and an optional lit sprite.
/// </summary>
internal sealed record ButtonVisual(
    ButtonElement Element,
    LampTint Tint,
    CabinetGlow? Glow,
    UIElement? LitSprite = null);
