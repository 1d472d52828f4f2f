namespace Dalvidex.Layout;

/// <summary>
/// Adds files to a layout's assets - the caller's dictionary of archive path to
/// bytes, changed in place - under paths no other asset holds.
/// </summary>
/// <param name="assets">The layout's assets, keyed by archive path.</param>
public sealed class AssetStore(Dictionary<string, byte[]> assets)
{
	/// <summary>
	/// Stores <paramref name="bytes"/> under the file name of <paramref name="name"/>,
	/// numbered (<c>sprite-2.png</c>) when another asset already has that file name,
	/// and returns the archive path the layout should refer to.  Bytes already
	/// stored are not stored twice: their existing path comes back.
	/// </summary>
	public string Add(byte[] bytes, string name)
	{
		ArgumentNullException.ThrowIfNull(bytes);
		ArgumentNullException.ThrowIfNull(name);
		foreach (var (path, stored) in assets)
		{
			if (stored.AsSpan().SequenceEqual(bytes))
			{
				return path;
			}
		}

		// Assets are unpacked for drawing by file name alone, so the file name is what has to be
		// unique, whatever folder another asset sits in.
		var file = Path.GetFileName(name.Replace('\\', '/'));
		var stem = Path.GetFileNameWithoutExtension(file);
		var extension = Path.GetExtension(file);
		stem = stem.Length > 0 ? stem : "image";
		var candidate = stem + extension;
		for (var number = 2; assets.Keys.Any(key => string.Equals(Path.GetFileName(key), candidate, StringComparison.OrdinalIgnoreCase)); number++)
		{
			candidate = $"{stem}-{number}{extension}";
		}

		assets[candidate] = bytes;
		return candidate;
	}
}
