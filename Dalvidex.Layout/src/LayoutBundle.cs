using Dalvidex.Core.Content;

namespace Dalvidex.Layout;

/// <summary>
/// A layout as it travels in a <c>.dalvidex</c> file: the manifest and the files
/// it refers to - artwork, and any images carried with it - keyed by their
/// '/'-separated archive paths.
/// </summary>
/// <param name="manifest">The layout.</param>
/// <param name="assets">The bundle's files by archive path; the bundle holds the caller's dictionary.</param>
public sealed class LayoutBundle(LayoutManifest manifest, Dictionary<string, byte[]> assets)
{
	/// <summary>The layout.</summary>
	public LayoutManifest Manifest { get; set; } = manifest;

	/// <summary>The bundle's files by archive path.</summary>
	public Dictionary<string, byte[]> Assets { get; } = assets;

	/// <summary>
	/// The published corrections applied to the manifest as it was read; none for a
	/// bundle built in memory.
	/// </summary>
	public ContentHotfixResult Hotfix { get; init; } = ContentHotfixResult.None;
}
