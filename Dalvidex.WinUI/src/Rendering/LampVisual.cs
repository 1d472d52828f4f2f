using Microsoft.UI.Xaml;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// The pieces of one placed lamp's live rendering that lie outside its own tile, so
/// that the freeze frame, which re-reads the cabinet's state after the window has
/// gone, drives them along with it.
/// </summary>
internal sealed record LampVisual(
    string Lamp,
    LampTint Tint,

    /// <summary>Its spot of light on the bulb cluster, or null when the cabinet paints none.</summary>
    CabinetGlow? Glow,

    /// <summary>Its legend as drawn here, or null when the cabinet paints its own.</summary>
    UIElement? Legend = null,

    /// <summary>
    /// The authored lit-state sprite standing over the tile, or null to let the film
    /// glow above stand alone. Repainted from the same lamp state as the tint.
    /// </summary>
    UIElement? LitSprite = null);
