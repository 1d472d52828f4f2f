/*
 * Builds the selector's list of machines from shipped and user layout bundles, keyed by manifest
 * id so a user bundle replaces a shipped one with the same id. For each readable bundle it caches
 * a thumbnail file named by the SHA-256 of the bundle's bytes. The thumbnail is an image taken
 * from the bundle where possible, and otherwise a coarse 24-bit bitmap of the layout's element
 * boxes. Unreadable bundles are dropped, and a thumbnail failure only leaves that entry's
 * ThumbnailPath null.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Layout;
using System.Security.Cryptography;

namespace Dalvidex.WinUI;

internal static class MachineLibrary
{
    /// <summary>
    /// Shipped bundles go in first without replacement, then library bundles with replacement, so a
    /// library bundle wins over a shipped one sharing its key. The result is sorted by Name in the
    /// current culture ignoring case, with BundlePath breaking ties.
    /// </summary>
    internal static IReadOnlyList<MachineLibraryEntry> Scan(
        CabinetSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var entries = new Dictionary<string, MachineLibraryEntry>(
            StringComparer.OrdinalIgnoreCase);
        Add(entries, LayoutsLocation.ListShippedBundles(), "Shipped",
            replace: false);
        Add(entries, LayoutsLocation.ListLibraryBundles(settings), "Library",
            replace: true);
        return entries.Values
            .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.BundlePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static void Add(Dictionary<string, MachineLibraryEntry> entries,
        IReadOnlyList<string> paths, string source, bool replace)
    {
        foreach (string path in paths)
        {
            try
            {
                LayoutManifest manifest = LayoutBundleReader.ReadManifestFile(path);
                // Bundles without an id are keyed by full path, so two id-less bundles never
                // merge; the "id:" and "path:" prefixes keep an id key from ever equalling a path
                // key.
                string key = string.IsNullOrWhiteSpace(manifest.Id)
                    ? "path:" + Path.GetFullPath(path)
                    : "id:" + manifest.Id;
                // Within the shipped pass the first bundle with a given key is kept; within the
                // library pass the last one read wins.
                if (!replace && entries.ContainsKey(key)) continue;
                string? thumbnail = null;
                try { thumbnail = CacheThumbnail(path); }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException
                        or InvalidDataException or UnsupportedSchemaVersionException
                        or UnsupportedFeatureException
                        or System.Text.Json.JsonException
                        or CryptographicException or ArgumentException
                        or NotSupportedException)
                {
                    // The selector can still offer the bundle's visual default.
                }
                entries[key] = new MachineLibraryEntry(
                    manifest.Id, manifest.Name, Path.GetFullPath(path), source,
                    thumbnail);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException
                    or InvalidDataException or UnsupportedSchemaVersionException
                    or UnsupportedFeatureException
                    or System.Text.Json.JsonException or CryptographicException
                    or ArgumentException or NotSupportedException)
            {
                // Unreadable bundles are left out of the library.
            }
        }
    }

    /// <summary>
    /// Returns the path of a cached thumbnail for the bundle, creating it if needed. The key is the
    /// lower-case hex SHA-256 of the whole bundle file, so an edited bundle gets a new file, while
    /// an unchanged one reuses any cached file with that name and any extension.
    /// </summary>
    internal static string CacheThumbnail(string bundlePath)
    {
        using FileStream bundleStream = File.OpenRead(bundlePath);
        string content = Convert.ToHexString(SHA256.HashData(bundleStream))
            .ToLowerInvariant();
        string directory = DalvidexStorage.ThumbnailCacheDirectory;
        string? existing = Directory.EnumerateFiles(directory, content + ".*")
            .FirstOrDefault();
        if (existing is not null) return existing;

        LayoutBundle bundle = LayoutBundleReader.ReadFile(bundlePath);
        // Picks the first non-blank background image, else the first non-blank static image, else
        // the alphabetically first asset with an image extension. If no reference is found, or it
        // names no asset, a rendered bitmap is used instead.
        string? reference = bundle.Manifest.Elements.OfType<BackgroundElement>()
            .Select(element => element.Image)
            .FirstOrDefault(image => !string.IsNullOrWhiteSpace(image))
            ?? bundle.Manifest.Elements.OfType<StaticImageElement>()
                .Select(element => element.Image)
                .FirstOrDefault(image => !string.IsNullOrWhiteSpace(image))
            ?? bundle.Assets.Keys
                .Where(IsSupportedImage)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        byte[] image;
        string extension;
        if (reference is not null && bundle.Assets.TryGetValue(reference, out byte[]? source))
        {
            image = source;
            extension = Path.GetExtension(reference).ToLowerInvariant();
        }
        else
        {
            image = RenderLayoutThumbnail(bundle.Manifest);
            extension = ".bmp";
        }

        string destination = Path.Combine(directory, content + extension);
        // Writing to a uniquely named temp file and then moving it means the cache never holds a
        // half-written thumbnail under its final name, and concurrent writers for the same bundle
        // never share a temp file. The tmp- prefix also keeps temp files out of the content lookup
        // above.
        string temp = Path.Combine(
            directory, "tmp-" + content + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temp, image);
            File.Move(temp, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is already gone; this cleans up when the write
            // or move failed, and swallows its own I/O errors so the original exception still
            // propagates.
            try { File.Delete(temp); }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException) { }
        }
        return destination;
    }

    private static bool IsSupportedImage(string name)
    {
        string extension = Path.GetExtension(name).ToLowerInvariant();
        return extension is ".bmp" or ".gif" or ".jpg" or ".jpeg" or ".png";
    }

    /// <summary>
    /// Draws a 480×620 24-bit thumbnail: a vertical gradient, then each element as a solid box in
    /// its type colour, scaled to fit inside a 24-pixel margin and centred. Pixels are stored top
    /// row first, in blue, green, red byte order.
    /// </summary>
    private static byte[] RenderLayoutThumbnail(LayoutManifest manifest)
    {
        const int width = 480;
        const int height = 620;
        byte[] pixels = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            // Shade rises from 10 on the top row to 31 on the bottom (10 + 22 × 619 / 620 in
            // integer maths), with green and red raised by 8 and 18.
            byte shade = (byte)(10 + 22 * y / height);
            FillRectangle(pixels, width, 0, y, width, 1, shade,
                (byte)(shade + 8), (byte)(shade + 18));
        }

        // Canvas sizes are floored at 1 to avoid dividing by zero.
        double canvasWidth = Math.Max(1, manifest.CanvasWidth);
        double canvasHeight = Math.Max(1, manifest.CanvasHeight);
        // Example: a 1000×1300 canvas gives min(432/1000, 572/1300) = 0.432, so it draws 432×562
        // with left 24 and top about 29.
        double scale = Math.Min((width - 48) / canvasWidth,
            (height - 48) / canvasHeight);
        double left = (width - canvasWidth * scale) / 2;
        double top = (height - canvasHeight * scale) / 2;
        foreach (LayoutElement element in manifest.Elements)
        {
            int x = (int)Math.Round(left + element.X * scale);
            int y = (int)Math.Round(top + element.Y * scale);
            // Boxes are at least 2 pixels each way and text labels at least 3 tall, so small
            // elements stay visible; FillRectangle clips anything that falls off the bitmap.
            int pixelWidth = Math.Max(2, (int)Math.Round(Math.Max(1, element.Width) * scale));
            int pixelHeight = Math.Max(element is TextLabelElement ? 3 : 2,
                (int)Math.Round(Math.Max(1, element.Height) * scale));
            var (blue, green, red) = ThumbnailColour(element);
            FillRectangle(pixels, width, x, y, pixelWidth, pixelHeight, blue, green, red);
        }

        // Writes a 54-byte header for an uncompressed 24-bit bitmap, followed by the pixel data.
        using var output = new MemoryStream(54 + pixels.Length);
        using var writer = new BinaryWriter(output);
        writer.Write((ushort)0x4D42);
        writer.Write(54 + pixels.Length);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        writer.Write(height);
        writer.Write((ushort)1);
        writer.Write((ushort)24);
        writer.Write(0);
        writer.Write(pixels.Length);
        writer.Write(2835);
        writer.Write(2835);
        writer.Write(0);
        writer.Write(0);
        // Bitmap rows must be padded to a multiple of four bytes; 480 × 3 = 1440 already is, so
        // the padding written is empty.
        byte[] padding = [];
        // Rows go out bottom row first, as a bitmap with positive height expects, because pixels
        // holds the top row first.
        for (int row = height - 1; row >= 0; row--)
        {
            writer.Write(pixels, row * width * 3, width * 3);
            writer.Write(padding);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Colours are returned in blue, green, red order to match the pixel layout; any element type
    /// without a case gets the default colour.
    /// </summary>
    private static (byte Blue, byte Green, byte Red) ThumbnailColour(
        LayoutElement element) => element switch
    {
        ReelWindowElement => (249, 238, 232),
        LampElement => (87, 200, 255),
        ButtonElement => (242, 141, 90),
        VfdDisplayElement => (140, 255, 112),
        LedDisplayElement => (88, 107, 255),
        MoneyReadoutElement => (76, 94, 232),
        TextLabelElement => (71, 212, 255),
        WinPlanElement => (24, 120, 240),
        VideoDisplayElement => (32, 36, 48),
        PayoutChuteElement => (128, 114, 98),
        StaticImageElement => (196, 160, 140),
        GlassOverlayElement => (216, 200, 188),
        _ => (92, 58, 42)
    };

    /// <summary>
    /// Bitmap height is derived from the buffer length. The rectangle is clamped to the bitmap, so
    /// negative or oversized coordinates draw only the visible part or nothing.
    /// </summary>
    private static void FillRectangle(byte[] pixels, int bitmapWidth, int x,
        int y, int width, int height, byte blue, byte green, byte red)
    {
        int bitmapHeight = pixels.Length / (bitmapWidth * 3);
        int left = Math.Clamp(x, 0, bitmapWidth);
        int top = Math.Clamp(y, 0, bitmapHeight);
        int right = Math.Clamp(x + width, 0, bitmapWidth);
        int bottom = Math.Clamp(y + height, 0, bitmapHeight);
        for (int row = top; row < bottom; row++)
        {
            for (int column = left; column < right; column++)
            {
                int offset = (row * bitmapWidth + column) * 3;
                pixels[offset] = blue;
                pixels[offset + 1] = green;
                pixels[offset + 2] = red;
            }
        }
    }
}

/// <summary>
/// One selectable bundle. ThumbnailPath is null when no thumbnail could be cached, and Thumbnail is
/// the only settable member, which MachineLibrary leaves unset.
/// </summary>
internal sealed class MachineLibraryEntry
{
    internal MachineLibraryEntry(string layoutId, string name, string bundlePath,
        string source, string? thumbnailPath)
    {
        LayoutId = layoutId;
        Name = name;
        BundlePath = bundlePath;
        Source = source;
        ThumbnailPath = thumbnailPath;
    }

    public string LayoutId { get; }
    public string Name { get; }
    public string BundlePath { get; }
    public string Source { get; }
    public string? ThumbnailPath { get; }
    public BitmapImage? Thumbnail { get; set; }
}
