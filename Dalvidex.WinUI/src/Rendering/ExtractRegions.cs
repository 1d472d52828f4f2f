/*
 * Places the region an element's slots are re-cut from: the element's own whole-unit rectangle,
 * moved inside the photo's box when it hangs over an edge, so the sprite keeps the element's size.
 * Only a region larger than the photo's box is made smaller.
 */
namespace Dalvidex.WinUI.Rendering;

/// <summary>Regions to cut sprites from, kept on the photo.</summary>
public static class ExtractRegions
{
    /// <summary>
    /// The rectangle (<paramref name="left"/>, <paramref name="top"/>, <paramref name="width"/>,
    /// <paramref name="height"/>) moved, not cropped, into 0..<paramref name="areaWidth"/> by
    /// 0..<paramref name="areaHeight"/>, at least one unit each way. For example, 30 wide at X 90
    /// on a 100-wide area moves to X 70.
    /// </summary>
    public static (double X, double Y, double Width, double Height) WellPlaced(
        int left, int top, int width, int height, double areaWidth, double areaHeight)
    {
        double placedWidth = Math.Clamp(width, 1, Math.Max(1, areaWidth));
        double placedHeight = Math.Clamp(height, 1, Math.Max(1, areaHeight));
        double x = Math.Clamp(left, 0, Math.Max(0, areaWidth - placedWidth));
        double y = Math.Clamp(top, 0, Math.Max(0, areaHeight - placedHeight));
        return (x, y, placedWidth, placedHeight);
    }
}
