/*
 * Unpacks the cards a layout bundle carries inside its zip, the ROM images and CompactFlash trees
 * its manifest references by bundle-relative path, into a folder of the card cache so the emulator
 * can mount them as files. The folder is named by the bundle's content hash, so an unchanged bundle
 * is extracted once wherever it sits, and a changed one gets a folder of its own. Extraction goes
 * to a staging folder first and is moved into place whole, so a half-written cache is never used.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// The cards embedded in a <c>.dalvidex</c> bundle, extracted on demand.
/// </summary>
internal static class EmbeddedCards
{
    /// <summary>
    /// Extracts the bundle's embedded cards under <paramref name="cacheRoot"/> unless they already
    /// are, and returns the folder the manifest's relative references resolve against; null when the
    /// bundle embeds no card.
    /// </summary>
    public static string? EnsureExtracted(string bundlePath, string cacheRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
        if (!File.Exists(bundlePath))
        {
            return null;
        }

        string target = Path.Combine(Path.GetFullPath(cacheRoot), BundleKey(bundlePath));
        if (Directory.Exists(target))
        {
            return target;
        }

        // A ROM is one entry; a CompactFlash card is every entry under its folder.
        LayoutManifest manifest = LayoutBundleReader.ReadManifestFile(bundlePath);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new List<string>();
        foreach (RomBinding rom in manifest.Roms)
        {
            files.Add(rom.Path);
            if (!string.IsNullOrEmpty(rom.CompactFlashPath))
            {
                folders.Add(rom.CompactFlashPath.TrimEnd('/') + "/");
            }
        }

        if (!string.IsNullOrEmpty(manifest.CompactFlashPath))
        {
            folders.Add(manifest.CompactFlashPath.TrimEnd('/') + "/");
        }

        using ZipArchive archive = ZipFile.OpenRead(bundlePath);
        List<ZipArchiveEntry> cards = archive.Entries
            .Where(entry => entry.Name.Length > 0)
            .Where(entry => files.Contains(entry.FullName) ||
                folders.Any(folder => entry.FullName.StartsWith(folder, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (cards.Count == 0)
        {
            return null;
        }

        string staging = target + ".partial-" + Guid.NewGuid().ToString("N");
        string stagingRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        try
        {
            foreach (ZipArchiveEntry entry in cards)
            {
                // Entry names are '/'-separated archive paths; one that climbs out of the folder is
                // not a card of this bundle.
                string destination = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                if (!destination.StartsWith(stagingRoot, StringComparison.Ordinal))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }

            Directory.Move(staging, target);
        }
        catch (IOException) when (Directory.Exists(target))
        {
            // Another open of the same bundle moved its copy into place first.
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }

        return target;
    }

    /// <summary>The first 16 hex digits of the bundle's SHA-256, in lower case.</summary>
    private static string BundleKey(string bundlePath)
    {
        using FileStream stream = File.OpenRead(bundlePath);
        return Convert.ToHexString(SHA256.HashData(stream))[..16].ToLowerInvariant();
    }
}
