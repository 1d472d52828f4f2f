/*
 * Declares small records for proposed coin inputs, cabinet inputs and lamps, and imports element
 * visuals between layouts. MatchVisuals pairs each source element with one unclaimed target of the
 * same type and name, and returns skin overrides keyed by the target ids. CopyInto clones whole
 * elements under fresh ids. Both route image paths through a shared remapping step. A source image
 * that exists in the source assets is stored once into the target assets through an AssetStore,
 * and every reference to it is rewritten to the key returned by that store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvidex.Layout;
namespace Dalvidex.Editing;

/// <summary>One proposed coin input.</summary>
/// <param name="Channel">The coin channel to take.</param>
/// <param name="Caption">The panel's legend, or <c>null</c>.</param>
public sealed record ScaffoldCoin(int Channel, string? Caption);

/// <summary>One proposed cabinet input beyond coins: door switches, door-open sensors.</summary>
/// <param name="Input">The InputSlug the logic addresses.</param>
/// <param name="Caption">The panel's legend, <c>null</c> when the input has no panel to be placed on.</param>
public sealed record ScaffoldInput(string Input, string? Caption);

/// <summary>One proposed player lamp: its slug, and a caption for the placeholder the author may place.</summary>
/// <param name="Slug">The lamp's slug in the manifest's lamp blocks.</param>
/// <param name="Caption">The placeholder's legend, or <c>null</c>.</param>
public sealed record ScaffoldLamp(string Slug, string? Caption);

/// <summary>
/// Imports element visual bindings from another layout, assets included: the skin captures stored
/// against <paramref name="sourceElements"/> are reattached to the matching
/// <paramref name="targetElements"/>, with the bound images' bytes copied into
/// <paramref name="targetAssets"/> and repointed in the result. Matching is by element name
/// (case-insensitive, equal types, first unclaimed match); an unnamed source element finds no target.
/// <para>
/// Source elements with no target are reported, never fabricated.
/// </para>
/// </summary>
public static class SkinImport
{
    /// <param name="unmatched">Source element labels that found no target. Never null.</param>
    public static IReadOnlyList<SkinElementOverride> MatchVisuals(
        IReadOnlyList<LayoutElement> sourceElements,
        IReadOnlyList<LayoutElement> targetElements,
        IReadOnlyDictionary<string, byte[]> sourceAssets,
        Dictionary<string, byte[]> targetAssets,
        out IReadOnlyList<string> unmatched)
    {
        ArgumentNullException.ThrowIfNull(sourceElements);
        ArgumentNullException.ThrowIfNull(targetElements);
        ArgumentNullException.ThrowIfNull(sourceAssets);
        ArgumentNullException.ThrowIfNull(targetAssets);
        // New image bytes are added to targetAssets through this store, and the key returned by
        // Add replaces the source path.
        var store = new AssetStore(targetAssets);
        // Caches copied paths, so an image shared by several elements is stored only once. Paths
        // match regardless of case.
        var remapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each target can be claimed only once. Two source elements named "Reel" therefore bind to
        // the first two unclaimed "Reel" targets, in target order.
        var usedTargets = new HashSet<string>(StringComparer.Ordinal);
        var overrides = new List<SkinElementOverride>();
        var misses = new List<string>();
        foreach (var source in sourceElements)
        {
            var sourceName = source.Name;
            // The runtime types must be equal, not just compatible, and an empty or null name
            // never matches.
            var target = sourceName is { Length: > 0 }
                ? targetElements.FirstOrDefault(candidate =>
                    !usedTargets.Contains(candidate.Id) && candidate.GetType() == source.GetType()
                    && string.Equals(candidate.Name, sourceName, StringComparison.OrdinalIgnoreCase))
                : null;
            if (target is null)
            {
                // A named miss is reported by name and kind; an unnamed one is reported by id and
                // kind, marked unnamed.
                misses.Add(source.Name is { Length: > 0 } name
                    ? $"{name} ({CabinetSkinVisuals.KindOf(source)})"
                    : $"{source.Id} ({CabinetSkinVisuals.KindOf(source)}, unnamed)");
                continue;
            }

            usedTargets.Add(target.Id);
            // The source's visuals are repointed to the target's assets before Capture, and the
            // result is keyed to the target id.
            overrides.Add(CabinetSkinVisuals.Capture(
                WithImportedAssets(source, remap), target.Id));
        }

        unmatched = misses;
        return overrides;

        // Returns empty and null paths unchanged. A path missing from sourceAssets is also kept as
        // is, and nothing is copied for it.
        string? remap(string? path)
        {
            if (path is not { Length: > 0 })
            {
                return path;
            }

            if (remapped.TryGetValue(path, out var already))
            {
                return already;
            }

            if (!sourceAssets.TryGetValue(path, out var bytes))
            {
                return path;
            }

            var stored = store.Add(bytes, path);
            remapped[path] = stored;
            return stored;
        }
    }

    /// <summary>
    /// Copies elements wholesale — every field, visual asset references remapped — giving each a fresh
    /// id. The caller adds the returned elements to its manifest; ids and assets belong to the target
    /// manifest.
    /// </summary>
    public static IReadOnlyList<LayoutElement> CopyInto(
        IReadOnlyList<LayoutElement> sourceElements,
        IReadOnlyDictionary<string, byte[]> sourceAssets,
        Dictionary<string, byte[]> targetAssets)
    {
        ArgumentNullException.ThrowIfNull(sourceElements);
        ArgumentNullException.ThrowIfNull(sourceAssets);
        ArgumentNullException.ThrowIfNull(targetAssets);
        var store = new AssetStore(targetAssets);
        var remapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var copies = new List<LayoutElement>(sourceElements.Count);
        foreach (var element in sourceElements)
        {
            // The fresh id is assigned before remapping, so every other field of the copy matches
            // the source.
            copies.Add(WithImportedAssets(element with { Id = ElementId.New() }, path =>
            {
                if (path is not { Length: > 0 })
                {
                    return path;
                }

                if (remapped.TryGetValue(path, out var already))
                {
                    return already;
                }

                if (!sourceAssets.TryGetValue(path, out var bytes))
                {
                    return path;
                }

                var stored = store.Add(bytes, path);
                remapped[path] = stored;
                return stored;
            }));
        }

        return copies;
    }

    /// <summary>
    /// Only these five element kinds carry image paths, and every one of them (the lit ones too) is
    /// remapped. Any other element is returned as is, with nothing remapped.
    /// </summary>
    private static LayoutElement WithImportedAssets(LayoutElement element, Func<string?, string?> remap) => element switch
    {
        BackgroundElement background => background with { Image = remap(background.Image), LitImage = remap(background.LitImage) },
        StaticImageElement image => image with { Image = remap(image.Image) },
        LampElement lamp => lamp with { Image = remap(lamp.Image), LitImage = remap(lamp.LitImage) },
        ButtonElement button => button with { Image = remap(button.Image), LitImage = remap(button.LitImage) },
        GlassOverlayElement glass => glass with { Image = remap(glass.Image) },
        _ => element,
    };
}
