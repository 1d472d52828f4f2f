namespace Dalvidex.Layout;

/// <summary>
/// The frame of a photograph as drawn: its origin and the device pixels that
/// make up one layout point, horizontally and vertically.
/// </summary>
/// <param name="OriginX">The photograph's left edge, in layout points.</param>
/// <param name="OriginY">The photograph's top edge, in layout points.</param>
/// <param name="ScaleX">
/// Device pixels per layout point, horizontally, where the photograph is
/// drawn; 0 where it is not drawn at all.
/// </param>
/// <param name="ScaleY">
/// Device pixels per layout point, vertically, where the photograph is
/// drawn; 0 where it is not drawn at all.
/// </param>
public readonly record struct PhotoFrame(double OriginX, double OriginY, double ScaleX, double ScaleY)
{
	/// <summary>
	/// Whether this frame was measured from a photograph with a positive size -
	/// false for the default value of a board with none, and for a photograph
	/// whose size could not be read.  An unusable frame must not be written
	/// into elements: the division that would follow produces infinities.
	/// </summary>
	public bool IsUsable => double.IsFinite(this.OriginX) && double.IsFinite(this.OriginY)
		&& double.IsFinite(this.ScaleX) && double.IsFinite(this.ScaleY)
		&& this.ScaleX > 0 && this.ScaleY > 0;
}
