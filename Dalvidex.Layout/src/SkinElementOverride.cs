using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// One element's look under a <see cref="CabinetSkin"/>: the values of its
/// appearance properties, as they stand in the element's own JSON, which replace
/// the base element's when the skin is shown.
/// </summary>
/// <remarks>
/// What an element is and what it is wired to - its id, name, board, and the
/// lamps, inputs, reels and displays it reads - is never part of an override;
/// <see cref="CabinetSkinVisuals"/> decides the split.
/// </remarks>
public sealed record SkinElementOverride
{
	/// <summary>The <see cref="LayoutElement.Id"/> of the element this override restyles.</summary>
	public string ElementId { get; init; } = string.Empty;

	/// <summary>
	/// The overriding property values by JSON name, or <c>null</c> for none; a name
	/// the element does not have is ignored.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public JsonObject? Visuals { get; init; }
}
