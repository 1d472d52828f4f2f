/*
 * Looks for the .dalvidex bundle whose manifest names exactly one ROM and whose ROM image, found under
 * a root folder, has a given SHA-256. It scans the blocked and unmeasured subfolders before the
 * directory itself and returns the first match. A bundle that cannot be read is skipped rather
 * than stopping the scan. FileSha256 produces the hex digest used for the match.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// Generator-refresh helpers: re-find a board's single-board face pack after the
/// generator has moved it between its segregation folders.
/// </summary>
public static class GeneratedFaces
{
    /// <summary>
    /// Find the single-board face pack serving the board whose program image has this
    /// content hash, looking in blocked/, then unmeasured/, then the
    /// directory itself. A pack serves its one ROM when the manifest carries
    /// exactly one and that ROM's image under <paramref name="root"/> still
    /// hashes to sha256.
    /// </summary>
    public static string? FindSingleBoardFace(string root, string directory, string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        // A missing directory gives null rather than an exception from enumeration.
        if (!Directory.Exists(directory))
        {
            return null;
        }
        // Specific folders before the root, so a face with a copy left at
        // the root resolves to the segregated copy.
        foreach (var path in new[]
        {
            Path.Combine(directory, "blocked"),
            Path.Combine(directory, "unmeasured"),
            directory,
        }
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*.dalvidex")))
        {
            // Each bundle has its own try block, so one broken file does not stop the scan.
            // Exceptions outside the filter's list still propagate.
            try
            {
                var manifest = LayoutBundleReader.ReadManifestFile(path);
                // Bundles with zero ROMs or several ROMs are skipped, and the type pattern also
                // rejects a null first entry.
                if (manifest.Roms.Count != 1 || manifest.Roms.FirstOrDefault() is not RomBinding binding)
                {
                    continue;
                }
                // Manifest paths use '/', so they are converted to the platform separator before
                // being combined with root.
                var imagePath = Path.Combine(root, binding.Path.Replace('/', Path.DirectorySeparatorChar));
                // The comparison ignores case because FileSha256 returns upper-case hex while the
                // caller's digest may be lower-case. The image is rehashed for each candidate
                // bundle, so the whole scan costs one full file read per single-ROM bundle.
                if (File.Exists(imagePath) && string.Equals(FileSha256(imagePath), sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }
            catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException
                                                 or UnsupportedSchemaVersionException or UnsupportedFeatureException or ArgumentException or NotSupportedException)
            {
                // Unreadable manifest: not this board's face.
            }
        }
        // null when no folder holds a bundle whose ROM still matches, including when every
        // candidate failed to read.
        return null;
    }

    /// <summary>SHA-256 of a file as upper-case hex; the file is opened
    /// read-only.</summary>
    public static string FileSha256(string path)
    {
        // The stream is disposed when the method returns, even if hashing throws.
        using var stream = File.OpenRead(path);
        // Convert.ToHexString gives 64 upper-case hex characters for the 32-byte digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
