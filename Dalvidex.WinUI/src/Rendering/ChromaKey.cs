/*
 * Keys a sprite's flat backing colour out to transparency, in place, on straight-alpha BGRA
 * pixels. The backing is the colour the four corners share: when a corner is not opaque, or the
 * corners do not agree within the tolerance, there is no flat backing and nothing is changed. From
 * every border pixel that matches the backing, a flood fill walks the four-connected pixels that
 * match too and clears their alpha, so backing-coloured areas enclosed by the sprite itself stay.
 */
namespace Dalvidex.WinUI.Rendering;

/// <summary>Finds a sprite's flat backing colour and makes it transparent.</summary>
public static class ChromaKey
{
    /// <summary>
    /// Clears the alpha of the backing colour connected to the image's edge. False, with the
    /// pixels untouched, when the image has no flat opaque backing. A channel matches when it is
    /// within <paramref name="tolerance"/> of the backing's, so 40 takes in a backing's JPEG noise.
    /// </summary>
    public static bool TryKeyBackground(byte[] bgra, int width, int height, int tolerance)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
        {
            return false;
        }

        // The top-left corner names the backing; the other three must agree with it.
        byte blue = bgra[0], green = bgra[1], red = bgra[2];
        bool Matches(int pixel) =>
            Math.Abs(bgra[pixel * 4] - blue) <= tolerance
            && Math.Abs(bgra[pixel * 4 + 1] - green) <= tolerance
            && Math.Abs(bgra[pixel * 4 + 2] - red) <= tolerance;
        foreach (int corner in new[] { 0, width - 1, (height - 1) * width, height * width - 1 })
        {
            if (bgra[corner * 4 + 3] != 255 || !Matches(corner))
            {
                return false;
            }
        }

        // Every border pixel seeds the fill; a seed that does not match is dropped when popped.
        var keyed = new bool[width * height];
        var pending = new Stack<int>();
        for (int x = 0; x < width; x++)
        {
            pending.Push(x);
            pending.Push((height - 1) * width + x);
        }
        for (int y = 0; y < height; y++)
        {
            pending.Push(y * width);
            pending.Push(y * width + width - 1);
        }

        while (pending.Count > 0)
        {
            int pixel = pending.Pop();
            if (keyed[pixel] || !Matches(pixel))
            {
                continue;
            }
            keyed[pixel] = true;
            bgra[pixel * 4 + 3] = 0;
            int x = pixel % width;
            if (x > 0) pending.Push(pixel - 1);
            if (x < width - 1) pending.Push(pixel + 1);
            if (pixel >= width) pending.Push(pixel - width);
            if (pixel < (height - 1) * width) pending.Push(pixel + width);
        }
        return true;
    }
}
