/*
 * Shows a layout through one of its cabinet skins and stores edits made under one. An element's
 * look is everything in its JSON but its identity and its wiring; Capture takes that part into an
 * override, Resolve lays an override back over the base element, and ApplyEdit splits an edited
 * element: the look goes into the skin, a changed wiring into the base element. Nothing is stored
 * between calls; an unchanged edit gives back the same manifest instance.
 */
using System.Text.Json.Nodes;

namespace Dalvidex.Layout;

/// <summary>
/// The rules for seeing and editing a layout under a <see cref="CabinetSkin"/>.
/// </summary>
public static class CabinetSkinVisuals
{
	/// <summary>
	/// The JSON properties that say what an element is and what it reads or drives;
	/// they stay the base element's under every skin.
	/// </summary>
	private static readonly HashSet<string> Wiring = new(StringComparer.Ordinal)
	{
		"kind", "id", "name", "board", "lamp", "input", "coinChannel", "key", "reelIndex",
		"topRowLamp", "middleRowLamp", "bottomRowLamp", "cells", "cellOffset", "digitOffset",
		"digitCount", "source", "card",
	};

	/// <summary>The element's kind as the layout file names it, e.g. <c>Lamp</c> or <c>ReelWindow</c>.</summary>
	public static string KindOf(LayoutElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		var name = element.GetType().Name;
		return name.EndsWith("Element", StringComparison.Ordinal) ? name[..^"Element".Length] : name;
	}

	/// <summary>The skin with <paramref name="skinId"/>, or <c>null</c> for the base look or an id the layout lacks.</summary>
	public static CabinetSkin? Find(LayoutManifest manifest, Guid? skinId)
	{
		ArgumentNullException.ThrowIfNull(manifest);
		return skinId is { } id ? manifest.Skins.FirstOrDefault(skin => skin.Id == id) : null;
	}

	/// <summary>
	/// The look of <paramref name="element"/> as an override for the element
	/// <paramref name="elementId"/>.
	/// </summary>
	public static SkinElementOverride Capture(LayoutElement element, string elementId)
	{
		ArgumentNullException.ThrowIfNull(element);
		var visuals = LayoutJson.ToWholeNode(element);
		foreach (var name in Wiring)
		{
			visuals.Remove(name);
		}

		return new SkinElementOverride { ElementId = elementId, Visuals = visuals };
	}

	/// <summary>
	/// The element as <paramref name="skin"/> shows it; the element itself when
	/// there is no skin or the skin does not restyle it.
	/// </summary>
	public static LayoutElement Resolve(LayoutElement element, CabinetSkin? skin)
	{
		ArgumentNullException.ThrowIfNull(element);
		var item = skin?.Overrides.FirstOrDefault(candidate => string.Equals(candidate.ElementId, element.Id, StringComparison.Ordinal));
		if (item?.Visuals is not { Count: > 0 } visuals)
		{
			return element;
		}

		// Only properties this kind of element has are laid over it, so an override
		// captured from another kind cannot make it unreadable.
		var node = LayoutJson.ToWholeNode(element);
		foreach (var (name, value) in visuals)
		{
			if (node.ContainsKey(name) && !Wiring.Contains(name))
			{
				node[name] = value?.DeepClone();
			}
		}

		return LayoutJson.FromNode(node);
	}

	/// <summary>
	/// The manifest as the skin <paramref name="skinId"/> shows it: every element
	/// restyled and the skin's canvas colour; the manifest itself for the base look.
	/// </summary>
	public static LayoutManifest Resolve(LayoutManifest manifest, Guid? skinId)
	{
		if (Find(manifest, skinId) is not { } skin)
		{
			return manifest;
		}

		return manifest with
		{
			BackgroundColour = skin.BackgroundColour ?? manifest.BackgroundColour,
			Elements = manifest.Elements.Select(element => Resolve(element, skin)).ToList(),
		};
	}

	/// <summary>
	/// Stores an element edited under the skin <paramref name="skinId"/>: its look
	/// becomes the skin's override for it, leaving the base look and every other
	/// skin alone, while a change to its wiring goes to the base element, which all
	/// skins share.  The same manifest comes back when nothing changed.
	/// </summary>
	public static LayoutManifest ApplyEdit(LayoutManifest manifest, Guid skinId, LayoutElement skinned)
	{
		ArgumentNullException.ThrowIfNull(skinned);
		if (Find(manifest, skinId) is not { } skin)
		{
			return manifest;
		}

		var elements = manifest.Elements;
		var index = elements.ToList().FindIndex(element => string.Equals(element.Id, skinned.Id, StringComparison.Ordinal));
		if (index >= 0)
		{
			var basis = LayoutJson.ToWholeNode(elements[index]);
			var edited = LayoutJson.ToWholeNode(skinned);
			var rewired = false;
			foreach (var name in Wiring)
			{
				if (basis.ContainsKey(name) && edited.TryGetPropertyValue(name, out var value) && !JsonNode.DeepEquals(basis[name], value))
				{
					basis[name] = value?.DeepClone();
					rewired = true;
				}
			}

			if (rewired)
			{
				var rebuilt = elements.ToList();
				rebuilt[index] = LayoutJson.FromNode(basis);
				elements = rebuilt;
			}
		}

		var captured = Capture(skinned, skinned.Id);
		var existing = skin.Overrides.FirstOrDefault(item => string.Equals(item.ElementId, skinned.Id, StringComparison.Ordinal));
		var restyled = existing is null || !JsonNode.DeepEquals(existing.Visuals, captured.Visuals);
		if (!restyled && ReferenceEquals(elements, manifest.Elements))
		{
			return manifest;
		}

		var overrides = existing is null
			? [.. skin.Overrides, captured]
			: skin.Overrides.Select(item => ReferenceEquals(item, existing) ? captured : item).ToList();
		var skins = manifest.Skins.Select(item => ReferenceEquals(item, skin) ? skin with { Overrides = overrides } : item).ToList();
		return manifest with { Elements = elements, Skins = restyled ? skins : manifest.Skins };
	}
}
