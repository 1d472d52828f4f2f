using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A bank of the machine's seven-segment digits, or the amount at the end of its
/// readout when the machine drives none.
/// </summary>
public sealed record LedDisplayElement : LayoutElement
{
	/// <summary>The digit positions the display's glass has.</summary>
	public int Digits { get; init; } = 4;

	/// <summary>The first of the machine's digits this bank shows; 0 for the first.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int DigitOffset { get; init; }

	/// <summary>How many of the machine's digits the bank shows, or <c>null</c> for all from the offset on.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? DigitCount { get; init; }

	/// <summary>The text shown while there is no amount, as typed, or <c>null</c>.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Placeholder { get; init; }

	/// <summary>The digit height in layout points.</summary>
	public double FontSize { get; init; } = 34d;

	/// <summary>A font family name, or <c>null</c> for the renderer's monospace face.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FontFamily { get; init; }

	/// <summary>Extra spacing between digits, in thousandths of an em; 0 for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int CharacterSpacing { get; init; }

	/// <summary>The glass colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? GlassColour { get; init; }

	/// <summary>The border colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BorderColour { get; init; }

	/// <summary>The lit segments' colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? GlowColour { get; init; }

	/// <summary>Corner rounding in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CornerRadius { get; init; }

	/// <summary>
	/// This bank's share of the machine's digits: <see cref="DigitCount"/> digits from
	/// <see cref="DigitOffset"/>, as one string; a window running past the end is cut
	/// short.
	/// </summary>
	public string Slice(IReadOnlyList<string> digits)
	{
		ArgumentNullException.ThrowIfNull(digits);
		return string.Concat(digits.Skip(Math.Max(0, DigitOffset)).Take(DigitCount ?? int.MaxValue));
	}
}
