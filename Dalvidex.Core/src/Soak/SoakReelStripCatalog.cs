/*
 * Looks up a reel-strip catalog by image hash in a library file under the runner's base directory.
 * The file is loaded once, on first use. A missing file or an uncatalogued hash yields null.
 */
namespace Dalvidex.Core.Soak;

using Dalvidex.Core.Reels;

/// <summary>
/// Loads the reel-strip library that sits beside the runner binary and resolves the
/// catalog for one image by its hash. An image the library does not cover gets no catalog.
/// </summary>
internal static class SoakReelStripCatalog {
    /// <summary>The catalog for an image by its own declared hash, or <c>null</c>.</summary>
    internal static ReelStripCatalog? ForImage(string imageSha256) {
        ReelStripLibrary? library = Library.Value;
        if (library is null || !library.IsCatalogued(imageSha256)) {
            return null;
        }
        return library.ForImage(imageSha256);
    }

    /// <summary>
    /// Lazy runs the loader once and caches its result, so a file added later is never seen. An
    /// exception from Load is cached and rethrown on each access.
    /// </summary>
    private static readonly Lazy<ReelStripLibrary?> Library = new(LoadLibrary);

    private static ReelStripLibrary? LoadLibrary() {
        string candidate = Path.Combine(AppContext.BaseDirectory, "Assets", "Reels", "reel-strips.json");
        return File.Exists(candidate) ? ReelStripLibrary.Load(candidate) : null;
    }
}
