namespace Dalvidex.Editing;

/// <summary>
/// The smallest page <see cref="LayoutScaffold"/> lays a new layout out on without a cell hanging
/// off it: the readout band along the top, and the widest cell (an LED bank) and the tallest (a
/// reel window) inside the margins, in layout points.
/// </summary>
public static class ScaffoldLabelBand
{
    public const double MinimumPageWidth = LayoutScaffold.Margin + LayoutScaffold.LedWidth + LayoutScaffold.Margin;

    public const double MinimumPageHeight =
        LayoutScaffold.Margin + LayoutScaffold.VfdHeight + LayoutScaffold.Gap + LayoutScaffold.ReelHeight + LayoutScaffold.Margin;
}
