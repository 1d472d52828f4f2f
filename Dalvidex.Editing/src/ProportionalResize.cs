/*
 * Maps a member's bounds from an old group rectangle into a new one. Each axis is scaled by the
 * ratio of the new to the old size, and offsets are scaled from the group's origin.
 */
using Dalvidex.Layout;
namespace Dalvidex.Editing;

/// <summary>
/// Proportional rescaling for a multi-member move: when the selection's bounds change, each member
/// scales from its old position inside the old group bounds into the new one. A single-member
/// selection scales by the same formula, so the result there is exact; a pure move (unchanged
/// bounds) is untouched.
/// </summary>
public static class ProportionalResize
{
    /// <summary>Where <paramref name="member"/> belongs once the group moves from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static ElementBounds ScaleWithin(ElementBounds member, ElementBounds from, ElementBounds to)
    {
        // A zero (or negative) old width uses a factor of 1, so there is no division by zero and
        // the member only translates on that axis. For example, from X 0 width 100 to X 50 width
        // 200, a member at X 25 width 10 becomes X 100 width 20.
        var scaleX = from.Width > 0 ? to.Width / from.Width : 1;
        var scaleY = from.Height > 0 ? to.Height / from.Height : 1;
        return new ElementBounds(
            to.X + ((member.X - from.X) * scaleX),
            to.Y + ((member.Y - from.Y) * scaleY),
            member.Width * scaleX,
            member.Height * scaleY);
    }
}
