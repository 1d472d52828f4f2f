/*
 * Drops the assets a layout no longer refers to. A reference is any string value in the manifest's
 * JSON - an element's image, a skin override's image, a reel theme entry - that names the asset's
 * archive path, or a folder the asset sits in, ignoring case; the bundle writer's own rule
 * (LayoutBundleWriter.NamedBy) for the files a manifest needs.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>Leaves out of a layout's assets the files nothing in the layout refers to.</summary>
public static class AssetPruner
{
    /// <summary>
    /// The assets of <paramref name="assets"/> that <paramref name="manifest"/> refers to, as a new
    /// dictionary with the same comparer; <paramref name="pruned"/> counts the ones left out. The
    /// dictionary passed in is not changed.
    /// </summary>
    public static Dictionary<string, byte[]> Prune(LayoutManifest manifest, Dictionary<string, byte[]> assets, out int pruned)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(assets);
        var named = LayoutBundleWriter.NamedBy(manifest);
        var kept = new Dictionary<string, byte[]>(assets.Comparer);
        foreach (var (path, bytes) in assets)
        {
            if (named(path))
            {
                kept[path] = bytes;
            }
        }

        pruned = assets.Count - kept.Count;
        return kept;
    }
}
