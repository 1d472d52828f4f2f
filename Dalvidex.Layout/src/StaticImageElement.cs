using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A picture placed on the cabinet - artwork that reads nothing from the
/// machine.
/// </summary>
public sealed record StaticImageElement : LayoutElement
{
	/// <summary>The picture's archive path in the bundle, or <c>null</c> for none yet.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Image { get; init; }

	/// <summary>How the picture fills the element's box.</summary>
	public ImageFit Fit { get; init; }
}
