/*
 * Chooses which machines fill the grid cells, in cell order.
 */
namespace Dalvidex.Layout.Modes;

/// <summary>
/// One resolved machine the <c>--arcade</c> launcher is laying out: the bundle's own
/// extracted-folder path, its display name, and the canvas width-over-height ratio the
/// launcher sizes that machine's window to fit.
/// </summary>
/// <param name="BundlePath">The machine's extracted-folder path, as resolved for a viewer launch.</param>
/// <param name="DisplayName">The machine's display name.</param>
/// <param name="CanvasAspect">
/// Width over height the machine's own layout is authored at, or 0 when nothing usable
/// was read (the grid cell's own shape is then kept).
/// </param>
public sealed record ArcadeCandidate(string BundlePath, string DisplayName, double CanvasAspect);

/// <summary>
/// The <c>--arcade</c> convention's fill rule: which machines occupy the grid from a
/// group's resolved candidates.
/// </summary>
public static class ArcadeSelector
{
    /// <summary>
    /// Fills a grid of <paramref name="cells"/> from the resolved machines: every machine
    /// once while they fit, else round-robin repeated in the given order.
    /// </summary>
    public static IReadOnlyList<ArcadeCandidate> Fill(IReadOnlyList<ArcadeCandidate> picked, int cells)
    {
        ArgumentNullException.ThrowIfNull(picked);

        // No cells or no machines give an empty list rather than an error.
        if (cells <= 0 || picked.Count == 0)
        {
            return Array.Empty<ArcadeCandidate>();
        }

        var result = new List<ArcadeCandidate>(cells);
        for (var i = 0; i < cells; i++)
        {
            // The modulo cycles through the machines in order. With machines A, B, C and 7 cells
            // this gives A B C A B C A. With more machines than cells, only the first ones are
            // used.
            result.Add(picked[i % picked.Count]);
        }

        return result;
    }
}
