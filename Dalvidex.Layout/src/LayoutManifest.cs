using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A whole cabinet layout: its identity, its design canvas, the ROMs its boards
/// run, the elements drawn over the canvas and the skins that restyle them - the
/// JSON manifest of a <c>.dalvidex</c> bundle.
/// </summary>
/// <remarks>
/// An immutable record: every edit is a <c>with</c> copy, so an editor can keep
/// the manifest before and after a change for undo.
/// </remarks>
public sealed record LayoutManifest
{
	/// <summary>The manifest schema this build writes, and the newest it reads.</summary>
	public const int CurrentSchemaVersion = 1;

	/// <summary>The schema the manifest is written in.</summary>
	public int SchemaVersion { get; init; } = CurrentSchemaVersion;

	/// <summary>
	/// The layout's identity: a cabinet's battery and saved state are keyed by it,
	/// so it survives the file being moved or renamed.
	/// </summary>
	public string Id { get; init; } = string.Empty;

	/// <summary>The layout's display name.</summary>
	public string Name { get; init; } = string.Empty;

	/// <summary>The features a reader must understand to draw this layout; see <see cref="LayoutFeatures"/>.</summary>
	public IReadOnlyList<string> RequiredFeatures { get; init; } = Array.Empty<string>();

	/// <summary>The design canvas's width in layout points.</summary>
	public double CanvasWidth { get; init; }

	/// <summary>The design canvas's height in layout points.</summary>
	public double CanvasHeight { get; init; }

	/// <summary>The colour behind the whole canvas, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BackgroundColour { get; init; }

	/// <summary>
	/// The CompactFlash card every board uses unless its own ROM names one, or
	/// <c>null</c> for the card beside the ROM.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? CompactFlashPath { get; init; }

	/// <summary>The program images the cabinet's boards run.</summary>
	public IReadOnlyList<RomBinding> Roms { get; init; } = Array.Empty<RomBinding>();

	/// <summary>The elements, in draw order (back to front).</summary>
	public IReadOnlyList<LayoutElement> Elements { get; init; } = Array.Empty<LayoutElement>();

	/// <summary>Reel artwork by theme key (compared without case), each an archive path in the bundle.</summary>
	public IReadOnlyDictionary<string, string> ReelTheme { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	/// <summary>The cabinet styles the layout can be shown in besides its base look.</summary>
	public IReadOnlyList<CabinetSkin> Skins { get; init; } = Array.Empty<CabinetSkin>();

	/// <summary>
	/// The ROM of the board this cabinet boots as its own: the lowest-numbered
	/// board that runs a program (a data image is never booted), or <c>null</c> when
	/// the layout declares none.
	/// </summary>
	public RomBinding? HostBoard() => Roms.Where(rom => rom.Role != RomRole.Data).OrderBy(rom => rom.Board).FirstOrDefault();

	/// <summary>
	/// The manifest with <paramref name="fitment"/> set on every ROM of
	/// <paramref name="board"/>; <c>null</c>, or an override that overrides nothing,
	/// restores the recorded fitment.
	/// </summary>
	public LayoutManifest WithBoardFitment(int board, PlugFitmentOverride? fitment)
	{
		var kept = fitment is { IsEmpty: false } ? fitment : null;
		return this with { Roms = Roms.Select(rom => rom.Board == board ? rom with { Fitment = kept } : rom).ToList() };
	}
}
