using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// Fixed text on the cabinet - a caption, a note, a legend - in an optional
/// bordered box.
/// </summary>
public sealed record TextLabelElement : LayoutElement
{
	/// <summary>The text, which may run over several lines.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Text { get; init; }

	/// <summary>The text height in layout points.</summary>
	public double FontSize { get; init; } = 18d;

	/// <summary>A font family name, or <c>null</c> for the platform's default face.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FontFamily { get; init; }

	/// <summary>A font weight name such as <c>bold</c>, or <c>null</c> for normal.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Weight { get; init; }

	/// <summary>The text colour, or <c>null</c> for the renderer's text colour.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Colour { get; init; }

	/// <summary>How the text sits across its box.</summary>
	public TextAlign Align { get; init; }

	/// <summary>How the text sits down its box.</summary>
	public VerticalTextAlign VerticalAlign { get; init; }

	/// <summary>Extra spacing between characters, in thousandths of an em; 0 for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int CharacterSpacing { get; init; }

	/// <summary>Whether the text wraps at the box's edge.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool Wrap { get; init; }

	/// <summary>The box's fill, or <c>null</c> for transparent.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BackgroundColour { get; init; }

	/// <summary>The box's border colour, or <c>null</c> for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BorderColour { get; init; }

	/// <summary>The border thickness in layout points; 0 for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double BorderThickness { get; init; }

	/// <summary>Corner rounding in layout points; 0 for square corners.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CornerRadius { get; init; }
}
