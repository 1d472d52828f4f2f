using System.Linq;
using System.Text.Json.Serialization;
using Dalvidex.Core;

namespace Dalvidex.Layout;

/// <summary>
/// A piece of machine state as numeric text - the ticket printer's element.
/// A coin equipment does not exist, and the credit meter is not there to be
/// overlaid, so the amount has to be drawn by the renderer if it is to appear.
/// </summary>
/// <remarks>
/// Unlike the trigger lamp or the four played-symbol blocks this element does
/// not replace a <em>device</em> - the readout is a thing the theme draws,
/// because the operating system's number is not styled.  Leaving every
/// appearance property unset keeps the renderer's own defaults, so a layout
/// that only says <c>{ "kind": "MoneyReadout", "source": "Credit" }</c> gets
/// the original look.
/// </remarks>
public sealed record MoneyReadoutElement : LayoutElement
{
	/// <summary>
	/// What is being shown.  Kept separate from <see cref="LayoutElement.Binding"/>
	/// for the reason given on <see cref="MoneyReadoutSource"/>: the value is
	/// chosen on the state screen and written back by the launcher, so it is not
	/// something a presentation-only save should disturb - and the type is enforced
	/// by schema validation, which a <c>Binding</c> name is not.
	/// </summary>
	public MoneyReadoutSource Source { get; init; }

	/// <summary>
	/// The digit height in layout points.  The default of 24 is the font the
	/// ticket printer drew; a benchtop resolution of 1280x1024 needs a bigger
	/// one to be readable at a normal viewing distance.
	/// </summary>
	public double FontSize { get; init; } = 24d;

	/// <summary>
	/// A font family name, or <c>null</c> for the platform's default monospace
	/// face.  The name is handed to WinUI, which falls back silently to its
	/// own default if the face is not present - <c>validate-layout</c> cannot
	/// check a font is installed, since that choice is made where the layout is
	/// used (unlike an image, a template or a theme, which travel in the zip).
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FontFamily { get; init; }

	/// <summary>
	/// The digit colour, as <c>#RRGGBB</c>, <c>#AARRGGBB</c> or a name, or
	/// <c>null</c> for the renderer's orange.  Foreground only - the lamps are
	/// the display's colour for the mode, so colouring a readout by what it
	/// shows would contradict them.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Colour { get; init; }

	/// <summary>
	/// How the text sits in its box.  Defaults to <see cref="TextAlign.Centre"/>
	/// to preserve the renderer's existing look.
	/// </summary>
	public TextAlign Align { get; init; } = TextAlign.Centre;

	/// <summary>
	/// The fill behind the text, as <c>#RRGGBB</c>, <c>#AARRGGBB</c> or a name, or
	/// <c>null</c> for transparent - the original had no fill, only the rule.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BackgroundColour { get; init; }

	/// <summary>
	/// The border colour, or <c>null</c> for the renderer's rule colour.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BorderColour { get; init; }

	/// <summary>
	/// The border thickness in layout points; <c>0</c> means the renderer's
	/// rule.  Zero is dropped by the serialiser, so an unset border is omitted.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double BorderThickness { get; init; }

	/// <summary>
	/// Corner rounding in layout points; <c>0</c> keeps the square corners of
	/// the original readout.  Rounding is a cosmetic a theme may ask for; it
	/// changes nothing about what the readout reports.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CornerRadius { get; init; }
}
