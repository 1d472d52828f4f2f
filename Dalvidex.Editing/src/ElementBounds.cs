/*
 * Reads an element's position and size into a comparable value, lets callers change a copy and
 * write it back onto the element with a record with-expression, and tests two rectangles for
 * overlap using their far edges.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>The geometry of an element within its board, in design pixels.</summary>
/// <remarks>
/// <para>
/// An immutable value read from <see cref="LayoutElement"/>'s four coordinate
/// properties, so a change updates a copy and assigns it back with
/// <see cref="ApplyTo"/>.
/// </para>
/// <para>
/// Equality is value equality, which makes "did a nudge actually move anything" a
/// one-line check and lets tests assert geometry without comparing four fields by hand.
/// </para>
/// </remarks>
public readonly record struct ElementBounds(double X, double Y, double Width, double Height)
{
    /// <summary>Bounds taken from an element's current layout.</summary>
    public static ElementBounds Of(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return new ElementBounds(element.X, element.Y, element.Width, element.Height);
    }

    /// <summary>
    /// Right and Bottom are the exclusive far edges used by Intersects: X 0 and Width 10 give Right
    /// 10, so a neighbour at X 10 fails Right &gt; other.X and does not count as overlapping.
    /// </summary>
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// Returns <paramref name="element"/> with its position and size replaced by these
    /// bounds, every other property carried across by <c>with</c>.
    /// </summary>
    public LayoutElement ApplyTo(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The with-expression builds a new element, so the caller must keep the returned value;
        // the element passed in is left as it was.
        return element with { X = X, Y = Y, Width = Width, Height = Height };
    }

    /// <summary>Whether the two rectangles overlap, counting a shared edge as no overlap.</summary>
    /// <remarks>
    /// Edges that merely touch (one element's right side on another's left) are not an
    /// overlap, so the comparison is strict at every boundary rather than inclusive.
    /// </remarks>
    public bool Intersects(ElementBounds other)
        => X < other.Right && Right > other.X && Y < other.Bottom && Bottom > other.Y;
}
