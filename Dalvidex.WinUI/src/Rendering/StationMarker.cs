/*
 * Stateless geometry: Bar derives the marker rectangle from a board box and the canvas height, and
 * FrameThickness scales a stroke width with the canvas height.
 */
namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// Geometry of the player-marker bar placed beneath a board's box, kept inside the canvas.
/// </summary>
public static class StationMarker
{
    public const double HeightFraction = 0.02;
    public const double MinHeight = 10;
    public const double MaxHeight = 28;
    public const double WidthFraction = 0.68;
    public const double GapFraction = 0.35;

    public static BoardBounds Bar(BoardBounds box, double canvasHeight)
    {
        double height = Math.Clamp(box.Height * HeightFraction, MinHeight, MaxHeight);
        double width = box.Width * WidthFraction;
        double left = box.X + (box.Width - width) / 2;
        // For example, a 600-high box gives a height of 12, inside the 10..28 clamp, and a top 4.2
        // below the box; on overflow the bar moves up to end at the box bottom or the canvas
        // bottom, whichever is smaller, with its top never above 0.
        double top = box.Bottom + height * GapFraction;
        if (top + height > canvasHeight)
        {
            top = Math.Max(0, Math.Min(box.Bottom - height, canvasHeight - height));
        }
        return new BoardBounds(left, top, width, height);
    }

    public static double FrameThickness(double canvasHeight)
    {
        return Math.Clamp(canvasHeight / 500, 1.5, 4);
    }
}
