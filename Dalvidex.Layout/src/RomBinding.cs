using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// One program image a layout's cabinet runs, and the board it runs on.
/// </summary>
public sealed record RomBinding
{
	/// <summary>What the image is to the cabinet.</summary>
	public RomRole Role { get; init; }

	/// <summary>
	/// Where the image is, '/'-separated: relative paths are looked for beside the
	/// bundle and in the places the app searches.
	/// </summary>
	public string Path { get; init; } = string.Empty;

	/// <summary>
	/// The image's SHA-256 as hex (either case), or <c>null</c> to accept any image
	/// at <see cref="Path"/>.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Sha256 { get; init; }

	/// <summary>The board the image runs on; 0 is the master's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int Board { get; init; }

	/// <summary>This board's CompactFlash card, or <c>null</c> for the layout's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? CompactFlashPath { get; init; }

	/// <summary>The plugs and switches fitted to this board, or <c>null</c> for those recorded for the program.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public PlugFitmentOverride? Fitment { get; init; }
}
