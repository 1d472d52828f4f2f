namespace Dalvidex.Layout;

/// <summary>
/// An element's placement relative to the gaming-screen photograph rather than
/// to the screen - the frame record written when an element is drawn over the
/// photograph.
/// </summary>
/// <remarks>
/// <para>
/// The photograph is scaled to fit and centred in the layout's backdrop
/// (<see cref="PhotoAnchorGeometry.DisplayedImageBounds"/>), so a button drawn
/// over it once came up wherever the app measured to - the canvas rather than
/// the picture - and only looked right on the machine the layout was drawn on.
/// This record says "this much from the photograph's left edge, this far down",
/// in the photograph's own device pixels, so the editor can put the element over
/// the picture and the app can set <c>X</c>/<c>Y</c> from the same record on any
/// resolution and after the photograph is replaced.
/// </para>
/// <para>
/// Optional by construction: a layout authored by hand, with no photograph, has no
/// anchors and contributes nothing.  When only one of the two positions was ever
/// moved on the canvas the absolute box is kept as recorded - see
/// <see cref="PhotoAnchorGeometry.DeriveBoxes"/>.
/// </para>
/// <para>
/// The four fields are device pixels of the element's photograph - the same frame
/// as the element's own <see cref="LayoutElement.X"/>/<see cref="LayoutElement.Y"/>,
/// which are layout points.
/// </para>
/// </remarks>
public sealed record PhotoAnchor
{
	/// <summary>
	/// The element's left edge, in device pixels of the photograph.
	/// </summary>
	public double X { get; init; }

	/// <summary>
	/// The element's top edge, in device pixels of the photograph; <c>0</c> at
	/// the photograph's top edge (the layout's own vertical origin is there too).
	/// </summary>
	public double Y { get; init; }

	/// <summary>
	/// The element's width, in device pixels of the photograph.
	/// </summary>
	public double Width { get; init; }

	/// <summary>
	/// The element's height, in device pixels of the photograph.
	/// </summary>
	public double Height { get; init; }
}
