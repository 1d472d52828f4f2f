/*
 * Rounds layout coordinates and boxes to a square grid. Snap does the rounding and the other two
 * methods apply it to bounds. SnapPosition moves a box without resizing it. SnapBox snaps the four
 * edges on their own and derives the size from them, with a floor of one step.
 */
namespace Dalvidex.Editing;

/// <summary>The layout editor's grid snap in design units:
/// <see cref="Snap"/> for single coordinates, <see cref="SnapPosition"/> for
/// moving a box, and <see cref="SnapBox"/> for a whole box, which stays
/// grid-aligned with its size and cannot shrink below one cell.</summary>
public static class GridSnap
{
    /// <summary>The default grid pitch in design units.</summary>
    public const double DefaultStep = 8;

    /// <summary>A coordinate or size rounded to the nearest multiple of
    /// <paramref name="step"/>, ties away from zero (<c>Snap(12) == 16</c>,
    /// <c>Snap(4) == 8</c>); a non-positive step or a non-finite value passes
    /// through unchanged.</summary>
    public static double Snap(double value, double step = DefaultStep)
    {
        // A NaN step fails `step <= 0`, so the IsFinite(step) test is what lets it pass the value
        // through.
        if (step <= 0 || !double.IsFinite(value) || !double.IsFinite(step))
        {
            return value;
        }
        // Worked example with step 8: 12/8 = 1.5 rounds to 2, giving 16; -4/8 = -0.5 rounds to -1,
        // giving -8.
        return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
    }

    /// <summary>
    /// bounds with its position snapped and its size unchanged.
    /// </summary>
    public static ElementBounds SnapPosition(ElementBounds bounds, double step = DefaultStep)
        => bounds with { X = Snap(bounds.X, step), Y = Snap(bounds.Y, step) };

    /// <summary>
    /// bounds snapped as a box - both edges rounded to the grid, width and
    /// height the distance between them but at least one step - so a tiny
    /// box snaps to one cell rather than collapsing to nothing. A
    /// non-positive step passes the box through unchanged.
    /// </summary>
    public static ElementBounds SnapBox(ElementBounds bounds, double step = DefaultStep)
    {
        // Coordinate values are not checked here because Snap already passes non-finite ones
        // through.
        if (step <= 0 || !double.IsFinite(step))
        {
            return bounds;
        }
        // Snapping edges instead of the size keeps both sides on grid lines: X=3 with width 10
        // (right edge 13) gives left 0, right 16, width 16.
        var left = Snap(bounds.X, step);
        var top = Snap(bounds.Y, step);
        var right = Snap(bounds.Right, step);
        var bottom = Snap(bounds.Bottom, step);
        // The floor also catches inverted or degenerate boxes: X=5 with width 2 snaps both edges
        // to 8, so the width would be 0 and becomes 8.
        return new ElementBounds(left, top, Math.Max(step, right - left), Math.Max(step, bottom - top));
    }
}
