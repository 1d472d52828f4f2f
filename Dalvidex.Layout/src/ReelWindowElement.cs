using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// The window one of the machine's reels turns behind, with its payline and
/// the lamps that light each row.
/// </summary>
public sealed record ReelWindowElement : LayoutElement
{
	/// <summary>The number of symbol pitches shown when the window holds no value of its own.</summary>
	private const double DefaultSymbolsInView = 3d;

	/// <summary>The reel the window shows, by zero-based reel number on its board.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int ReelIndex { get; init; }

	/// <summary>The rows painted; a window always paints three.</summary>
	public int VisibleRows { get; init; } = 3;

	/// <summary>
	/// How many symbol pitches tall the window is, centred on the win line, in half
	/// steps; <c>null</c> for three.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public double? SymbolsInView { get; init; }

	/// <summary>How the symbol artwork fills each cell.</summary>
	public ImageFit SymbolFit { get; init; }

	/// <summary>A nudge to the symbol band, in layout points; 0 for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double SymbolOffset { get; init; }

	/// <summary>Whether the win line is drawn across the window.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool ShowPayline { get; init; }

	/// <summary>Whether the reel mechanism's read-out is drawn over the window.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool ShowDiagnostics { get; init; }

	/// <summary>Corner rounding in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CornerRadius { get; init; }

	/// <summary>The frame colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FrameColour { get; init; }

	/// <summary>The colour behind the symbols, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? WindowColour { get; init; }

	/// <summary>The win line's colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? PaylineColour { get; init; }

	/// <summary>The slug of the lamp behind the top row, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? TopRowLamp { get; init; }

	/// <summary>The slug of the lamp behind the middle row, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? MiddleRowLamp { get; init; }

	/// <summary>The slug of the lamp behind the bottom row, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BottomRowLamp { get; init; }

	/// <summary>The symbol pitches the window shows: <see cref="SymbolsInView"/>, or three when unset.</summary>
	[JsonIgnore]
	public double SymbolsInViewOrDefault => SymbolsInView ?? DefaultSymbolsInView;

	/// <summary>
	/// A requested window height in symbol pitches, put on the nearest half step
	/// from 2 to 4 - the heights a window can be drawn at.
	/// </summary>
	public static double SnapSymbolsInView(double value) => Math.Clamp(Math.Round(value * 2d, MidpointRounding.AwayFromZero) / 2d, 2d, 4d);
}
