/*
 * Checks that the crops of a sprite's two states describe one canvas rectangle. The first crop and
 * the box it was cut for fix the mapping from photo pixels back to the canvas; the other crop is
 * taken back through that mapping and compared edge by edge with the box.
 */
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.WinUI.Rendering;

/// <summary>Takes photo crops back to the canvas to compare the two states of a sprite.</summary>
public static class CropReconstruction
{
    /// <summary>
    /// The largest distance, in canvas units, between an edge of <paramref name="box"/> and the
    /// same edge of <paramref name="other"/> taken back to the canvas the way
    /// <paramref name="anchor"/> maps onto the box. Zero when there is no other crop or it is the
    /// same rectangle; infinite when the first crop has no area to map through.
    /// </summary>
    public static double MaximumCanvasDeviation(ElementBounds box, PhotoAnchor anchor, PhotoAnchor? other)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        if (other is null)
        {
            return 0;
        }
        if (anchor.Width <= 0 || anchor.Height <= 0)
        {
            return double.PositiveInfinity;
        }

        double scaleX = box.Width / anchor.Width;
        double scaleY = box.Height / anchor.Height;
        double left = box.X + (other.X - anchor.X) * scaleX;
        double top = box.Y + (other.Y - anchor.Y) * scaleY;
        double right = left + other.Width * scaleX;
        double bottom = top + other.Height * scaleY;
        return new[]
        {
            Math.Abs(left - box.X),
            Math.Abs(top - box.Y),
            Math.Abs(right - box.Right),
            Math.Abs(bottom - box.Bottom),
        }.Max();
    }

    /// <summary>"120x40 px at (300, 96) for the box 60x20 at (150, 48)", for a trace line.</summary>
    public static string Describe(ElementBounds box, PhotoAnchor? anchor) =>
        anchor is null
            ? $"no crop for the box {box.Width:0.##}x{box.Height:0.##} at ({box.X:0.##}, {box.Y:0.##})"
            : $"{anchor.Width:0.##}x{anchor.Height:0.##} px at ({anchor.X:0.##}, {anchor.Y:0.##}) "
                + $"for the box {box.Width:0.##}x{box.Height:0.##} at ({box.X:0.##}, {box.Y:0.##})";
}
