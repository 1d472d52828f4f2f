/*
 * Turns a file on disk into an entry in a layout's in-memory asset dictionary. It checks the
 * extension, reads the bytes, confirms that ImageDimensions can size the content, and then adds
 * the bytes through AssetStore. Every refusal goes back through the error out value instead of an
 * exception, except for bad arguments and read failures outside the caught types.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// Validates and copies external art into a layout's shared asset
/// dictionary, so the artwork ships inside the .dalvidex.
/// </summary>
public static class ImageAssetImporter
{
    /// <summary>
    /// Read the file at <paramref name="path"/>, accept it only as a PNG or
    /// JPEG <see cref="ImageDimensions"/> can size, and store it under
    /// the file's own name via <see cref="AssetStore"/>. Returns true with the
    /// archive path on success; on refusal or read failure returns false, leaves
    /// <paramref name="assetPath"/> empty, and sets <paramref name="error"/>
    /// to a message naming the file.
    /// </summary>
    public static bool TryAdd(string path, Dictionary<string, byte[]> assets, out string assetPath, out string? error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(assets);
        // The out values are set first so every false return leaves assetPath empty, and the true
        // return leaves error null.
        assetPath = string.Empty;
        error = null;
        var extension = Path.GetExtension(path);
        // The cheap extension test runs before any disk read, and it ignores case, so ".PNG" and
        // ".Jpeg" pass.
        if (!extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            error = Path.GetFileName(path) + " is not a PNG or JPEG image.";
            return false;
        }
        byte[] bytes;
        try
        {
            // The whole file is read into memory, because the same byte array is both checked and
            // stored.
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception readError) when (readError is IOException or UnauthorizedAccessException)
        {
            error = "Could not read " + Path.GetFileName(path) + ": " + readError.Message;
            return false;
        }
        // The extension alone is not enough: a file renamed to .png whose content ImageDimensions
        // cannot read is refused here.
        if (ImageDimensions.Read(bytes) == null)
        {
            error = Path.GetFileName(path) + " is not a readable PNG or JPEG image.";
            return false;
        }
        // The caller's dictionary is handed to AssetStore, and the path its Add returns is what
        // the caller should store in the layout.
        assetPath = new AssetStore(assets).Add(bytes, Path.GetFileName(path));
        return true;
    }
}
