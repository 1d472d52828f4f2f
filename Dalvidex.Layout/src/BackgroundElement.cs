using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A board's backdrop: a colour, a photograph, or both, behind everything else
/// on that board.
/// </summary>
/// <remarks>
/// A board carries at most one.  Its photograph is the frame photo-anchored
/// elements are placed against, so a background is never anchored itself.
/// </remarks>
public sealed record BackgroundElement : LayoutElement
{
	/// <summary>
	/// The photograph's archive path in the bundle, or <c>null</c> for a plain
	/// colour.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Image { get; init; }

	/// <summary>
	/// The same photograph taken with the lamps lit, which sprites are cut from,
	/// or <c>null</c>.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LitImage { get; init; }

	/// <summary>
	/// The fill, as <c>#RRGGBB</c>, <c>#AARRGGBB</c> or a theme brush name, or
	/// <c>null</c> for the renderer's surface.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Colour { get; init; }

	/// <summary>How the photograph fills the background's box.</summary>
	public ImageFit Fit { get; init; }
}
