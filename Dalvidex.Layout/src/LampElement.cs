using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// One of the machine's lamps: a captioned panel, a bulb, or photographed
/// artwork that lights and dims with the lamp it is bound to.
/// </summary>
public sealed record LampElement : LayoutElement
{
	/// <summary>The slug of the lamp this element shows; empty while unbound.</summary>
	public string Lamp { get; init; } = string.Empty;

	/// <summary>The legend drawn on the lamp, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Caption { get; init; }

	/// <summary>Artwork of the lamp unlit, as an archive path, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Image { get; init; }

	/// <summary>Artwork of the lamp lit, cross-faded over <see cref="Image"/>, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LitImage { get; init; }

	/// <summary>The legend's height in layout points; 0 for the renderer's size.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double FontSize { get; init; }

	/// <summary>The lamp's outline when it has no artwork.</summary>
	public LampShape Shape { get; init; }

	/// <summary>Whether artwork sits inside a lit panel as its legend rather than being the lamp itself.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool Backlit { get; init; }

	/// <summary>The lit fill, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? OnColour { get; init; }

	/// <summary>The unlit fill, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? OffColour { get; init; }

	/// <summary>The legend colour while lit, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? OnTextColour { get; init; }

	/// <summary>The legend colour while unlit, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? OffTextColour { get; init; }

	/// <summary>The border colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BorderColour { get; init; }

	/// <summary>The border thickness in layout points; 0 for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double BorderThickness { get; init; }

	/// <summary>Corner rounding in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CornerRadius { get; init; }

	/// <summary>How far the glow spreads when lit, or <c>null</c> for the renderer's choice.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public double? BloomRadius { get; init; }

	/// <summary>The glow colour, or <c>null</c> for the lit fill.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? GlowColour { get; init; }

	/// <summary>The glow's strength from 0 to 1, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public double? HaloOpacity { get; init; }
}
