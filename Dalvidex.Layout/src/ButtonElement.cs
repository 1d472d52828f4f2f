using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A control the player presses: a cabinet input, a coin slot, or a macro key,
/// optionally lit by a lamp of its own.
/// </summary>
/// <remarks>
/// A button with a <see cref="CoinChannel"/> is a coin slot and drops a coin on
/// that channel; otherwise it presses <see cref="Input"/>.
/// </remarks>
public sealed record ButtonElement : LayoutElement
{
	/// <summary>The slug of the input the button presses, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Input { get; init; }

	/// <summary>The coin channel a press inserts a coin on, or <c>null</c> for a plain button.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? CoinChannel { get; init; }

	/// <summary>The keyboard chord that presses the button, or <c>null</c> for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public KeyChord? Key { get; init; }

	/// <summary>The slug of the lamp lighting the button, or <c>null</c> for an unlit button.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Lamp { get; init; }

	/// <summary>The legend, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Caption { get; init; }

	/// <summary>A second, smaller line under the legend, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? SubCaption { get; init; }

	/// <summary>Artwork of the button unlit, as an archive path, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Image { get; init; }

	/// <summary>Artwork of the button lit, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LitImage { get; init; }

	/// <summary>The legend's height in layout points; 0 for the renderer's size.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double FontSize { get; init; }

	/// <summary>The fill while the lamp is lit, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LitColour { get; init; }

	/// <summary>The fill while the lamp is out, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? DimColour { get; init; }

	/// <summary>The legend colour while lit, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LitTextColour { get; init; }

	/// <summary>The legend colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? TextColour { get; init; }

	/// <summary>The border colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BorderColour { get; init; }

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
