using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A named cabinet style: another look for the same layout, kept as overrides of
/// the base elements' appearance so that the layout's wiring is shared.
/// </summary>
public sealed record CabinetSkin
{
	/// <summary>The style's identity, which a cabinet remembers as its active style.</summary>
	public Guid Id { get; init; }

	/// <summary>The style's display name.</summary>
	public string Name { get; init; } = string.Empty;

	/// <summary>The colour behind the canvas in this style, or <c>null</c> for the layout's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BackgroundColour { get; init; }

	/// <summary>The elements whose look this style changes, one override per element.</summary>
	public IReadOnlyList<SkinElementOverride> Overrides { get; init; } = Array.Empty<SkinElementOverride>();
}
