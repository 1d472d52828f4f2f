/*
 * Snaps a dragged box onto alignment guides. On each axis the box's near edge, centre and far edge
 * are tried against the near edges, centres and far edges of the other elements and of the canvas;
 * the closest pair within the threshold wins, and the box moves so the two line up. An axis with
 * no guide in reach keeps the position it was given.
 */
namespace Dalvidex.Editing;

/// <summary>Guide snapping for a single element dragged in the layout editor, in design units.</summary>
public static class AlignmentGuides
{
    /// <summary>How near, in design units, a box edge or centre must come to a guide to snap onto it.</summary>
    public const double Threshold = 6;

    /// <summary>
    /// Where a box of <paramref name="size"/>'s width and height, dragged to
    /// (<paramref name="x"/>, <paramref name="y"/>), snaps among <paramref name="others"/> and the
    /// canvas edges and centre lines, with the guide line hit on each axis.
    /// </summary>
    public static GuideSnap Snap(ElementBounds size, double x, double y, IEnumerable<ElementBounds> others, double canvasWidth, double canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(others);
        var boxes = others.ToList();
        var (snappedX, vertical) = SnapAxis(x, size.Width, canvasWidth, boxes.Select(box => (box.X, box.Width)));
        var (snappedY, horizontal) = SnapAxis(y, size.Height, canvasHeight, boxes.Select(box => (box.Y, box.Height)));
        return new GuideSnap(snappedX, snappedY, vertical, horizontal);
    }

    private static (double Position, double? Line) SnapAxis(double position, double length, double canvasLength, IEnumerable<(double Start, double Length)> others)
    {
        var lines = new List<double> { 0, canvasLength / 2, canvasLength };
        foreach (var (start, otherLength) in others)
        {
            lines.Add(start);
            lines.Add(start + otherLength / 2);
            lines.Add(start + otherLength);
        }

        // The first pair found at the smallest distance wins, so the canvas beats an element
        // that lies on the same line.
        double? hit = null;
        var snapped = position;
        var nearest = Threshold;
        foreach (var line in lines)
        {
            foreach (var offset in new[] { 0, length / 2, length })
            {
                var distance = Math.Abs(position + offset - line);
                if (distance < nearest || (hit is null && distance <= nearest))
                {
                    nearest = distance;
                    hit = line;
                    snapped = line - offset;
                }
            }
        }

        return (snapped, hit);
    }
}
