/*
 * Holds a display's main TextBlock plus glow copies of it, each with its own share. SetText keeps
 * every copy's string in step, and SetGlowStrength sets each glow layer's opacity from one shared
 * strength.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// One virtual display's text: a plain XAML TextBlock, with glow layers stacked behind it
/// that repeat the same text. Each glow layer carries its own share of the glow strength.
/// </summary>
internal sealed class DisplayVisual
{
    private readonly IReadOnlyList<(TextBlock Layer, double Share)> _glowLayers;

    internal DisplayVisual(TextBlock text, IReadOnlyList<(TextBlock Layer, double Share)> glowLayers)
    {
        Text = text;
        _glowLayers = glowLayers;
    }

    internal TextBlock Text { get; }

    /// <summary>Every layer reads the same string, so a change updates them together.</summary>
    internal void SetText(string value)
    {
        Text.Text = value;
        foreach (var (layer, _) in _glowLayers)
        {
            layer.Text = value;
        }
    }

    /// <summary>
    /// Scales the whole glow pass as one strength: 1 shows each layer at its full share and
    /// 0 removes the glow.
    /// </summary>
    internal void SetGlowStrength(double strength)
    {
        // The strength is clamped to 0..1 and multiplied by each layer's share. For example,
        // strength 0.5 with share 0.4 gives opacity 0.2, and a strength of 1.5 acts as 1. The main
        // TextBlock's opacity is never changed.
        double strength01 = Math.Clamp(strength, 0, 1);
        foreach (var (layer, share) in _glowLayers)
        {
            layer.Opacity = strength01 * share;
        }
    }
}
