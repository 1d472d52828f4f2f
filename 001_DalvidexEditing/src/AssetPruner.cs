/*
 * Drops the assets a layout no longer refers to. A reference is any string value in the manifest's
 * JSON - an element's image, a skin override's image, a reel theme entry - that names the asset's
 * archive path, or a folder the asset sits in, ignoring case; the same rule the bundle writer uses
 * to find the files a manifest needs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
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
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectStrings(JsonSerializer.SerializeToNode(manifest), named);
        var kept = new Dictionary<string, byte[]>(assets.Comparer);
        foreach (var (path, bytes) in assets)
        {
            var name = path.Replace('\\', '/');
            if (named.Any(reference => name.Equals(reference, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(reference.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
            {
                kept[path] = bytes;
            }
        }

        pruned = assets.Count - kept.Count;
        return kept;
    }

    private static void CollectStrings(JsonNode? node, HashSet<string> strings)
    {
        switch (node)
        {
            case JsonObject owner:
                foreach (var (_, value) in owner)
                {
                    CollectStrings(value, strings);
                }

                break;
            case JsonArray list:
                foreach (var value in list)
                {
                    CollectStrings(value, strings);
                }

                break;
            case JsonValue value when value.TryGetValue<string>(out var text) && text.Length > 0:
                strings.Add(text.Replace('\\', '/'));
                break;
        }
    }
}
