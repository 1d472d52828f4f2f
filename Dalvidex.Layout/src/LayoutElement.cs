using System.Text.Json.Serialization;

namespace Dalvidex.Layout;

/// <summary>
/// One thing drawn on a cabinet layout: a box in layout points on one board,
/// with what the box shows left to the record that derives from this one.
/// </summary>
/// <remarks>
/// <para>
/// Elements are immutable records, edited with <c>with</c> and compared by
/// value, so "did this edit change anything" is an equality test.
/// </para>
/// <para>
/// In the layout file an element is one JSON object whose <c>"kind"</c> names its
/// record without the <c>Element</c> suffix - <c>{ "kind": "Lamp", ... }</c> - and
/// whose unset optional values are left out.
/// </para>
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(BackgroundElement), "Background")]
[JsonDerivedType(typeof(StaticImageElement), "StaticImage")]
[JsonDerivedType(typeof(GlassOverlayElement), "GlassOverlay")]
[JsonDerivedType(typeof(TextLabelElement), "TextLabel")]
[JsonDerivedType(typeof(LampElement), "Lamp")]
[JsonDerivedType(typeof(ButtonElement), "Button")]
[JsonDerivedType(typeof(ReelWindowElement), "ReelWindow")]
[JsonDerivedType(typeof(VfdDisplayElement), "VfdDisplay")]
[JsonDerivedType(typeof(LedDisplayElement), "LedDisplay")]
[JsonDerivedType(typeof(MoneyReadoutElement), "MoneyReadout")]
[JsonDerivedType(typeof(PayoutChuteElement), "PayoutChute")]
[JsonDerivedType(typeof(WinPlanElement), "WinPlan")]
[JsonDerivedType(typeof(VideoDisplayElement), "VideoDisplay")]
public abstract record LayoutElement
{
	/// <summary>
	/// The element's identity within its layout; kept through every edit, and what
	/// a skin's overrides are keyed by.
	/// </summary>
	public string Id { get; init; } = string.Empty;

	/// <summary>
	/// The author's name for the element, or <c>null</c>; skin import matches
	/// elements of two layouts by it.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Name { get; init; }

	/// <summary>
	/// The board whose machine the element reads and drives: 0 on a single-board
	/// layout, where the master also sits on a linked cabinet.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int Board { get; init; }

	/// <summary>The left edge, in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double X { get; init; }

	/// <summary>The top edge, in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double Y { get; init; }

	/// <summary>The width, in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double Width { get; init; }

	/// <summary>The height, in layout points.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double Height { get; init; }

	/// <summary>
	/// Whether the editor keeps the element from being moved; <c>null</c> leaves it
	/// to the editor's rule (a background filling the canvas is locked).
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? Locked { get; init; }

	/// <summary>
	/// Where the element sits on the backdrop photograph, or <c>null</c> when it is
	/// placed by its own box alone; see <see cref="PhotoAnchorGeometry.DeriveBoxes"/>.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public PhotoAnchor? PhotoAnchor { get; init; }

	/// <summary>
	/// Whether the element is left off the finished cabinet while it plays; it
	/// stays in the layout and any shortcut it carries still works.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool HideInViewMode { get; init; }

	/// <summary>
	/// Whether the element is drawn on the playing cabinet: the inverse of
	/// <see cref="HideInViewMode"/>, the one flag that is stored.
	/// </summary>
	[JsonIgnore]
	public bool Visible => !HideInViewMode;
}
