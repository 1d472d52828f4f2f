using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// The machine's vacuum-fluorescent readout, or a run of its character cells,
/// drawn behind glass.
/// </summary>
public sealed record VfdDisplayElement : LayoutElement
{
	/// <summary>The character cells the element shows.</summary>
	public int Cells { get; init; } = 16;

	/// <summary>The first of the readout's cells the element shows; 0 for the start.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int CellOffset { get; init; }

	/// <summary>The character height in layout points.</summary>
	public double FontSize { get; init; } = 22d;

	/// <summary>A font family name, or <c>null</c> for the renderer's monospace face.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FontFamily { get; init; }

	/// <summary>Extra spacing between characters, in thousandths of an em; 0 for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int CharacterSpacing { get; init; }

	/// <summary>The glass colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? GlassColour { get; init; }

	/// <summary>The border colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BorderColour { get; init; }

	/// <summary>The glowing characters' colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? GlowColour { get; init; }

	/// <summary>Corner rounding in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CornerRadius { get; init; }
}
