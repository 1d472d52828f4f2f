/*
 * Writes a .dalvidex bundle: the manifest, stamped with the current schema, the features it
 * requires and the generator, then every asset. The zip is built beside the destination and moved
 * over it only once complete, so a failed write leaves the old file whole. A file the manifest
 * names but the assets lack - a ROM or card carried in the bundle, artwork left out of the asset
 * set - is copied across from the bundles the caller says the layout was read from.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalvidex.Layout;

/// <summary>
/// Writes <c>.dalvidex</c> layout bundles.
/// </summary>
public static class LayoutBundleWriter
{
	/// <summary>
	/// The program and version written into every manifest as <c>generator</c>, or
	/// <c>null</c> to write none; the app sets it once at start-up.
	/// </summary>
	public static string? GeneratorStamp { get; set; }

	/// <summary>
	/// Writes <paramref name="bundle"/> to <paramref name="path"/>, replacing any file
	/// there.
	/// </summary>
	/// <param name="claimedPaths">
	/// The bundle files this layout was read from (a <c>null</c> entry is skipped):
	/// files inside them that the manifest refers to and the assets lack are carried
	/// into the new file.
	/// </param>
	public static void WriteFile(LayoutBundle bundle, string path, IEnumerable<string?>? claimedPaths = null)
	{
		ArgumentNullException.ThrowIfNull(bundle);
		var manifest = bundle.Manifest with
		{
			SchemaVersion = LayoutManifest.CurrentSchemaVersion,
			RequiredFeatures = LayoutFeatures.Required(bundle.Manifest),
		};
		var root = (JsonObject)JsonSerializer.SerializeToNode(manifest, LayoutJson.Options)!;
		if (GeneratorStamp is { Length: > 0 } stamp)
		{
			root["generator"] = stamp;
		}

		var carried = Carried(root, bundle.Assets, claimedPaths ?? []);
		var partial = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path) + ".partial");
		try
		{
			// A partial file left by an earlier failed write is simply replaced.
			using (var archive = new ZipArchive(new FileStream(partial, FileMode.Create), ZipArchiveMode.Create))
			{
				using (var writer = new StreamWriter(archive.CreateEntry(LayoutBundleReader.ManifestEntry).Open()))
				{
					writer.Write(root.ToJsonString(LayoutJson.Options));
				}

				foreach (var (name, bytes) in bundle.Assets.Concat(carried))
				{
					using var stream = archive.CreateEntry(name.Replace('\\', '/')).Open();
					stream.Write(bytes);
				}
			}

			File.Move(partial, path, overwrite: true);
		}
		catch
		{
			File.Delete(partial);
			throw;
		}
	}

	/// <summary>
	/// The entries of the claimed bundles that a string in the manifest names -
	/// exactly, or as the folder they sit in - and that the assets do not hold.
	/// </summary>
	private static Dictionary<string, byte[]> Carried(JsonNode manifest, Dictionary<string, byte[]> assets, IEnumerable<string?> claimedPaths)
	{
		var carried = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		var named = NamedBy(manifest);
		foreach (var claimed in claimedPaths)
		{
			if (claimed is null || !File.Exists(claimed))
			{
				continue;
			}

			using var archive = ZipFile.OpenRead(claimed);
			foreach (var entry in archive.Entries)
			{
				var name = entry.FullName.Replace('\\', '/');
				if (entry.Name.Length == 0 || name == LayoutBundleReader.ManifestEntry || assets.ContainsKey(name) || carried.ContainsKey(name)
					|| !named(name))
				{
					continue;
				}

				carried[name] = LayoutBundleReader.ReadEntry(entry);
			}
		}

		return carried;
	}

	/// <summary>
	/// Whether a string in <paramref name="manifest"/> names an archive path - exactly, or as
	/// the folder it sits in, ignoring case: the rule for the files a manifest needs.
	/// </summary>
	public static Func<string, bool> NamedBy(LayoutManifest manifest) =>
		NamedBy(JsonSerializer.SerializeToNode(manifest, LayoutJson.Options));

	private static Func<string, bool> NamedBy(JsonNode? manifest)
	{
		var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		CollectStrings(manifest, named);
		return path =>
		{
			var name = path.Replace('\\', '/');
			return named.Any(reference => name.Equals(reference, StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith(reference.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
		};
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
