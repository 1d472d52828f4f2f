using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// A video screen showing the frames of one of the machine's video cards, in a
/// bezel.
/// </summary>
public sealed record VideoDisplayElement : LayoutElement
{
	/// <summary>The video card whose frames the screen shows, by zero-based number.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int Card { get; init; }

	/// <summary>How the picture fills the screen.</summary>
	public ImageFit Fit { get; init; }

	/// <summary>The colour behind the picture, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? ScreenColour { get; init; }

	/// <summary>The bezel colour, or <c>null</c> for the renderer's.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? BezelColour { get; init; }

	/// <summary>The bezel thickness in layout points; 0 for none.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double BezelThickness { get; init; }

	/// <summary>Corner rounding in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double CornerRadius { get; init; }
}
