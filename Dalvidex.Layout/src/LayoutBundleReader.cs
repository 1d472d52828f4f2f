/*
 * Reads a .dalvidex bundle: a zip holding the JSON manifest and the files it refers to. The
 * manifest is parsed as a JSON object first, so that a newer schema is refused before anything
 * is read into the model, the installed layout hot-fix table can correct it by the layout's id,
 * and a required feature this build does not know is refused. Every other entry is an asset,
 * keyed by its '/'-separated path, compared without case.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalvidex.Core.Content;

namespace Dalvidex.Layout;

/// <summary>
/// Reads <c>.dalvidex</c> layout bundles.
/// </summary>
/// <remarks>
/// A damaged file fails with <see cref="InvalidDataException"/> (not a zip, no
/// manifest) or <see cref="JsonException"/> (a manifest that does not parse), a
/// newer one with <see cref="UnsupportedSchemaVersionException"/> or
/// <see cref="UnsupportedFeatureException"/>, and an unreadable one with the
/// file system's own exceptions.
/// </remarks>
public static class LayoutBundleReader
{
	/// <summary>The archive entry holding the manifest.</summary>
	internal const string ManifestEntry = "manifest.json";

	/// <summary>The manifest and every asset of the bundle at <paramref name="path"/>.</summary>
	public static LayoutBundle ReadFile(string path)
	{
		using var archive = ZipFile.OpenRead(path);
		var manifest = ReadManifest(archive, out var hotfix);
		var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		foreach (var entry in archive.Entries)
		{
			// A folder entry has no name of its own.
			if (entry.Name.Length == 0 || entry.FullName == ManifestEntry)
			{
				continue;
			}

			assets[entry.FullName.Replace('\\', '/')] = ReadEntry(entry);
		}

		return new LayoutBundle(manifest, assets) { Hotfix = hotfix };
	}

	/// <summary>The bytes of one archive entry.</summary>
	internal static byte[] ReadEntry(ZipArchiveEntry entry)
	{
		using var source = entry.Open();
		using var bytes = new MemoryStream();
		source.CopyTo(bytes);
		return bytes.ToArray();
	}

	/// <summary>
	/// Only the manifest of the bundle at <paramref name="path"/>, for listing
	/// layouts without loading their artwork.
	/// </summary>
	public static LayoutManifest ReadManifestFile(string path)
	{
		using var archive = ZipFile.OpenRead(path);
		return ReadManifest(archive, out _);
	}

	private static LayoutManifest ReadManifest(ZipArchive archive, out ContentHotfixResult hotfix)
	{
		var entry = archive.GetEntry(ManifestEntry)
			?? throw new InvalidDataException($"The bundle holds no {ManifestEntry}.");
		JsonNode? parsed;
		using (var stream = entry.Open())
		{
			parsed = JsonNode.Parse(stream);
		}

		if (parsed is not JsonObject root)
		{
			throw new JsonException("The layout manifest's root is not a JSON object.");
		}

		// A manifest that states no schema is read as the current one.
		if (root["schemaVersion"] is { } versionNode)
		{
			if (versionNode is not JsonValue value || !value.TryGetValue<int>(out var version))
			{
				throw new JsonException("The layout manifest's schemaVersion is not a whole number.");
			}

			if (version > LayoutManifest.CurrentSchemaVersion)
			{
				throw new UnsupportedSchemaVersionException(version);
			}
		}

		// The correction table keys a layout by its id; a layout without one is left as it is.
		var id = root["id"] is JsonValue idValue && idValue.TryGetValue<string>(out var text) ? text : string.Empty;
		hotfix = ContentHotfixTable.ApplyCurrent(root, ContentHotfixKind.Layout, id);

		if (root["requiredFeatures"] is JsonArray features)
		{
			foreach (var feature in features)
			{
				var name = feature is JsonValue named && named.TryGetValue<string>(out var word) ? word : feature?.ToJsonString() ?? "null";
				if (!LayoutFeatures.IsKnown(name))
				{
					throw new UnsupportedFeatureException(name);
				}
			}
		}

		var manifest = root.Deserialize<LayoutManifest>(LayoutJson.Options)!;
		// Reel theme keys are looked up without case, as the editor stores them.
		return manifest with { ReelTheme = new Dictionary<string, string>(manifest.ReelTheme, StringComparer.OrdinalIgnoreCase) };
	}
}
