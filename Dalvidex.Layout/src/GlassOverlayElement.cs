using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A sheet of glass artwork laid over what is beneath it - reflections, a
/// printed door - drawn but never hit-tested, so clicks reach the controls
/// under it.
/// </summary>
public sealed record GlassOverlayElement : LayoutElement
{
	/// <summary>The artwork's archive path in the bundle, or <c>null</c> for none yet.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Image { get; init; }

	/// <summary>How the artwork fills the element's box.</summary>
	public ImageFit Fit { get; init; }

	/// <summary>
	/// The overlay's opacity from 0 to 1, or <c>null</c> for the artwork drawn as
	/// it is.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public double? Opacity { get; init; }

	/// <summary>
	/// The opacity the overlay is drawn at: <see cref="Opacity"/> held to 0..1,
	/// fully opaque when unset.
	/// </summary>
	[JsonIgnore]
	public double EffectiveOpacity => Math.Clamp(Opacity ?? 1d, 0d, 1d);
}
