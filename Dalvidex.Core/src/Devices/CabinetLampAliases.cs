/*
 * Groups lamp slugs that share a display name so that one display surface counts as lit when any
 * of its lamps is lit. ForCatalog builds the groups once from a lamp catalog. For and IsLit then
 * look slugs up in the result. Slugs the catalog lacks are treated as their own single-member
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Devices;

/// <summary>
/// Lamps that share a display name are aliases of one display surface;
/// the surface is reported as lit when any of its aliases is lit.
/// </summary>
public sealed class CabinetLampAliases
{
    /// <summary>
    /// Each catalog slug maps to every slug with the same trimmed display name, itself included.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _aliases;

    private CabinetLampAliases(IReadOnlyDictionary<string, IReadOnlyList<string>> aliases) => _aliases = aliases;

    public static CabinetLampAliases ForCatalog(IReadOnlyDictionary<string, CabinetLampDefinition> catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // The first pass groups slugs by display name case-insensitively and skips blank names.
        // The second pass then hands each slug its group.
        var slugsByDisplaySurface = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in catalog)
        {
            var displaySurface = pair.Value.DisplayName.Trim();
            if (displaySurface.Length == 0)
            {
                continue;
            }

            if (!slugsByDisplaySurface.TryGetValue(displaySurface, out var slugs))
            {
                slugs = new List<string>();
                slugsByDisplaySurface[displaySurface] = slugs;
            }

            slugs.Add(pair.Key);
        }

        var aliases = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in catalog)
        {
            var displaySurface = pair.Value.DisplayName.Trim();
            // If lamp-a and lamp-b are both named "Start", each maps to [lamp-a, lamp-b] in
            // catalog order. A slug with a blank name maps only to itself.
            aliases[pair.Key] = displaySurface.Length > 0 && slugsByDisplaySurface.TryGetValue(displaySurface, out var aliasedSlugs)
                ? Array.AsReadOnly(aliasedSlugs.ToArray())
                : Array.AsReadOnly(new[] { pair.Key });
        }

        return new(new System.Collections.ObjectModel.ReadOnlyDictionary<string, IReadOnlyList<string>>(aliases));
    }

    public IReadOnlyList<string> For(string slug) =>
        _aliases.TryGetValue(slug, out var aliases) ? aliases : new[] { slug };

    /// <summary>
    /// A slug or alias missing from lamps counts as unlit; no exception is thrown.
    /// </summary>
    public bool IsLit(IReadOnlyDictionary<string, bool> lamps, string slug)
    {
        ArgumentNullException.ThrowIfNull(lamps);
        if (!_aliases.TryGetValue(slug, out var aliases))
        {
            return lamps.TryGetValue(slug, out var direct) && direct;
        }

        foreach (var alias in aliases)
        {
            if (lamps.TryGetValue(alias, out var lit) && lit)
            {
                return true;
            }
        }
        return false;
    }
}
