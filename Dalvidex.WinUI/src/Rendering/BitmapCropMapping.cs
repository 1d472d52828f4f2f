/*
 * Maps a box drawn on the canvas to the rectangle of a photo's own pixels under it. The photo's
 * frame comes from PhotoAnchorGeometry, the same rule that draws it, so the crop is what the user
 * saw. The box is widened outwards to whole pixels and then held to the photo's edges.
 */
using Dalvidex.Layout;

namespace Dalvidex.WinUI.Rendering;

/// <summary>Canvas box to photo pixels, for cutting a sprite out of a backdrop photo.</summary>
public static class BitmapCropMapping
{
    /// <summary>
    /// The pixels of a photo <paramref name="naturalWidth"/> by <paramref name="naturalHeight"/>,
    /// drawn in the source box with <paramref name="fit"/>, that lie under the canvas box. A box
    /// beside the photo gives a zero or negative width or height; so does a photo with no size.
    /// </summary>
    public static (int X, int Y, int Width, int Height) ToPixelRect(
        double x, double y, double width, double height,
        double sourceX, double sourceY, double sourceWidth, double sourceHeight,
        ImageFit fit, int naturalWidth, int naturalHeight)
    {
        PhotoFrame frame = PhotoAnchorGeometry.Frame(sourceX, sourceY, sourceWidth, sourceHeight, fit, naturalWidth, naturalHeight);
        if (!frame.IsUsable)
        {
            return (0, 0, 0, 0);
        }

        // The box in photo pixels is the anchor it would be saved with. The small allowance keeps
        // an edge that lands on a pixel boundary, give or take rounding, from taking in the next pixel.
        const double Allowance = 1e-9;
        PhotoAnchor pixels = PhotoAnchorGeometry.AnchorFor(x, y, width, height, frame);
        int left = (int)Math.Floor(pixels.X + Allowance);
        int top = (int)Math.Floor(pixels.Y + Allowance);
        int right = (int)Math.Ceiling(pixels.X + pixels.Width - Allowance);
        int bottom = (int)Math.Ceiling(pixels.Y + pixels.Height - Allowance);
        left = Math.Max(0, left);
        top = Math.Max(0, top);
        right = Math.Min(naturalWidth, right);
        bottom = Math.Min(naturalHeight, bottom);
        return (left, top, right - left, bottom - top);
    }
}
