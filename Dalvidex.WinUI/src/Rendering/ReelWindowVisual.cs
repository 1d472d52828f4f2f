using Microsoft.UI.Xaml.Controls;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// A rendered reel window, kept so the panel can refresh its readout and the freeze
/// frame can show where the drum stopped.
/// </summary>
internal sealed record ReelWindowVisual(
    int ReelIndex,
    ReelVisual Visual,
    TextBlock Position,
    TextBlock Homed);
