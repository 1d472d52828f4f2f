/*
 * Divides a screen work area into a grid of equal cells and places one game window in each.
 * Suggest counts how many 560×800 reference cells fit at the given scale. SuggestFor adjusts that
 * grid to a known machine count. PlanCells lays the cells out row-major with a scaled gutter,
 * reusing Suggest so a cell never grows past the suggested size. FitWindow and FitUniformWindows
 * then shrink each cell to a window of the game's aspect. ParseAnchor turns the anchor option text
 * into the horizontal placement PlanCells takes.
 */
namespace Dalvidex.Layout.Modes;

/// <summary>
/// Where an Arcade Grid block anchors when the work area cannot hold it edge to edge:
/// centred by default, or flush against the left or right edge with the opposite edge
/// taking the slack.
/// </summary>
public enum ArcadeAnchor
{
    /// <summary>Centre the block horizontally in the work area (the default).</summary>
    Centre,

    /// <summary>Hug the work area's left edge; surplus width, if any, lands on the right.</summary>
    Left,

    /// <summary>Hug the work area's right edge; surplus width, if any, lands on the left.</summary>
    Right,
}

/// <summary>
/// The Arcade Grid block's geometry: how a work area divides into uniform cells, and how
/// one canvas-aspect-preserving window sits in each cell. Every input is integers plus a
/// scale factor and the result is integer rectangles, so the same work area always yields
/// the same block.
/// </summary>
public static class ArcadeGrid
{
    /// <summary>
    /// The reference window width the suggestion divides a work area by at scale 1, in
    /// device-independent pixels.
    /// </summary>
    public const int ReferenceCellWidthDips = 560;

    /// <summary>
    /// The reference window height the suggestion divides a work area by at scale 1, in
    /// device-independent pixels.
    /// </summary>
    public const int ReferenceCellHeightDips = 800;

    /// <summary>The gap left between adjacent Arcade Grid cells, in device-independent pixels.</summary>
    public const int GutterDips = 8;

    /// <summary>
    /// The narrowest window width <see cref="FitWindow"/> will return, in pixels, unless the
    /// cell itself is narrower.
    /// </summary>
    private const int MinimumWindowWidthPx = 200;

    /// <summary>
    /// Picks the grid <c>--arcade</c> should assume for a work area: the largest
    /// columns × rows of reference cells the area can hold whole at <paramref name="scale"/>.
    /// </summary>
    public static (int columns, int rows) Suggest(int workWidthPx, int workHeightPx, double scale)
    {
        // A zero or negative scale would make the reference cell size zero or negative, so it
        // falls back to 1.
        if (scale <= 0)
        {
            scale = 1.0;
        }

        // Casting to int truncates, so only whole reference cells count: 1920×1080 at scale 1
        // gives 1920/560 = 3.43 → 3 columns and 1080/800 = 1.35 → 1 row. The floor of 1 keeps a
        // too-small area from yielding 0, which PlanCells would divide by.
        var columns = Math.Max(1, (int)(workWidthPx / (ReferenceCellWidthDips * scale)));
        var rows = Math.Max(1, (int)(workHeightPx / (ReferenceCellHeightDips * scale)));
        return (columns, rows);
    }

    /// <summary>
    /// Sizes an Arcade Grid block for a known machine count rather than from the display
    /// alone: start from <see cref="Suggest"/>'s grid, take at most that many columns, and
    /// when the resulting rows exceed <see cref="Suggest"/>'s own row count, keep that row
    /// count and widen the column count until every machine fits.
    /// </summary>
    public static (int columns, int rows) SuggestFor(int machineCount, int workWidthPx, int workHeightPx, double scale)
    {
        // Raising the count to at least 1 keeps columns at least 1, so the ceiling division below
        // never divides by zero.
        machineCount = Math.Max(1, machineCount);
        var (displayColumns, maxRows) = Suggest(workWidthPx, workHeightPx, scale);
        var columns = Math.Min(machineCount, displayColumns);
        // This is ceiling division. On a 3840×2160 area Suggest gives (6, 2); for 7 machines this
        // gives 6 columns and (7 + 5) / 6 = 2 rows, which fits.
        var rows = (machineCount + columns - 1) / columns;
        if (rows <= maxRows)
        {
            return (columns, rows);
        }

        // For 15 machines on the same area, 6 columns would need 3 rows, so the row count is held
        // at 2 and the columns grow to (15 + 1) / 2 = 8. The block then has more columns than the
        // display suggested, and PlanCells narrows the cells to match.
        rows = maxRows;
        columns = (machineCount + rows - 1) / rows;
        return (columns, rows);
    }

    /// <summary>
    /// Divides a work area into <paramref name="columns"/> × <paramref name="rows"/>
    /// uniform cells with a <see cref="GutterDips"/> gap between neighbours (scaled to
    /// device pixels), the block placed by <paramref name="anchor"/> horizontally and
    /// centred vertically. Cells are returned row-major.
    /// </summary>
    public static IReadOnlyList<TileRect> PlanCells(
        int workX,
        int workY,
        int workWidthPx,
        int workHeightPx,
        int columns,
        int rows,
        ArcadeAnchor anchor,
        double scale)
    {
        // Clamping to 1 keeps the per-column and per-row divisions below from dividing by zero.
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        if (scale <= 0)
        {
            scale = 1.0;
        }

        var (suggestedColumns, suggestedRows) = Suggest(workWidthPx, workHeightPx, scale);
        // Each cell is the smaller of the suggested cell and an even share of the area, so fewer
        // columns than suggested leave slack for the anchor to place. Example: 1920 wide with 2
        // columns and 3 suggested gives min(640, 960) = 640, a 1280-wide block.
        var cellWidth = Math.Min(workWidthPx / suggestedColumns, workWidthPx / columns);
        var cellHeight = Math.Min(workHeightPx / suggestedRows, workHeightPx / rows);
        var blockWidth = cellWidth * columns;
        var blockHeight = cellHeight * rows;
        var blockX = anchor switch
        {
            ArcadeAnchor.Left => workX,
            ArcadeAnchor.Right => workX + workWidthPx - blockWidth,
            _ => workX + ((workWidthPx - blockWidth) / 2),
        };
        // The block is always centred vertically whatever the anchor; integer halving puts an odd
        // leftover pixel below.
        var blockY = workY + ((workHeightPx - blockHeight) / 2);
        // Half the gutter insets each side of a cell, so neighbours end up one full gutter apart.
        // At scale 1.5 the gutter is 12 px: each cell moves 6 px in and loses 12 px of width and
        // height.
        var gutter = (int)Math.Round(GutterDips * scale);
        var cells = new List<TileRect>(columns * rows);
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Continuing the 1280-wide centred block at scale 1, the block starts at workX +
                // 320. The first cell is at workX + 324 and is 632 wide.
                cells.Add(new TileRect(
                    blockX + (column * cellWidth) + (gutter / 2),
                    blockY + (row * cellHeight) + (gutter / 2),
                    cellWidth - gutter,
                    cellHeight - gutter));
            }
        }

        return cells;
    }

    /// <summary>
    /// Fits the largest window of a given canvas aspect (width over height) the cell holds
    /// and centres it in the cell.
    /// </summary>
    public static TileRect FitWindow(TileRect cell, double canvasAspect)
    {
        // A non-positive aspect means none was read, so the window takes the whole cell.
        if (canvasAspect <= 0)
        {
            return cell;
        }

        var fittedWidth = cell.Width;
        // The window starts at the cell's full width. For a 632×1072 cell and aspect 0.7, the
        // height is round(632 / 0.7) = 903, and the window is centred with (1072 − 903) / 2 = 84
        // px above it.
        var fittedHeight = (int)Math.Round(fittedWidth / canvasAspect);
        // If the full-width window is too tall, the height is capped at the cell's instead. For a
        // 632×500 cell at aspect 0.7, the width becomes round(500 × 0.7) = 350.
        if (fittedHeight > cell.Height)
        {
            fittedHeight = cell.Height;
            fittedWidth = Math.Min((int)Math.Round(fittedHeight * canvasAspect), cell.Width);
        }

        // Never narrower than MinimumWindowWidthPx, unless the cell itself is narrower.
        fittedWidth = Math.Max(fittedWidth, Math.Min(cell.Width, MinimumWindowWidthPx));

        // The minimum-width floor above does not recompute the height, so a floored window loses
        // its aspect. A 632×250 cell at aspect 0.7 fits 175×250, which is widened to 200×250.
        return new TileRect(
            cell.X + ((cell.Width - fittedWidth) / 2),
            cell.Y + ((cell.Height - fittedHeight) / 2),
            fittedWidth,
            fittedHeight);
    }

    /// <summary>
    /// Fits every window to one shared size instead of each to its own canvas's aspect:
    /// the largest width and largest height among the windows fitted per cell by their
    /// own aspects, centred in each cell. Cells whose aspect is not usable do not count
    /// toward the shared size. When nothing has a usable aspect, each cell is returned
    /// as it is.
    /// </summary>
    public static IReadOnlyList<TileRect> FitUniformWindows(
        IReadOnlyList<TileRect> cells,
        IReadOnlyList<double> aspects)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(aspects);

        // Only positions that have both a cell and an aspect are fitted and returned; any extra
        // entries in the longer list are dropped.
        var count = Math.Min(cells.Count, aspects.Count);
        var width = 0;
        var height = 0;
        var any = false;
        for (var i = 0; i < count; i++)
        {
            // These cells would fit to the whole cell, which would inflate the shared size, so
            // they are skipped.
            if (aspects[i] <= 0)
            {
                continue;
            }

            // The shared size is the maximum of each dimension, which may come from different
            // windows. Cells of 632×1072 with aspects 0.7 (632×903) and 2.0 (632×316) share
            // 632×903.
            var fitted = FitWindow(cells[i], aspects[i]);
            width = Math.Max(width, fitted.Width);
            height = Math.Max(height, fitted.Height);
            any = true;
        }

        var result = new List<TileRect>(count);
        for (var i = 0; i < count; i++)
        {
            var cell = cells[i];
            // Once any aspect is usable, every cell gets the shared size and is centred in it,
            // including cells whose aspect was skipped.
            result.Add(any
                ? new TileRect(
                    cell.X + ((cell.Width - width) / 2),
                    cell.Y + ((cell.Height - height) / 2),
                    width,
                    height)
                : cell);
        }

        return result;
    }

    /// <summary>
    /// Parses the <c>--arcade-anchor</c> value: <c>left</c>, <c>right</c>, else the centred
    /// default.
    /// </summary>
    public static ArcadeAnchor ParseAnchor(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "left" => ArcadeAnchor.Left,
        "right" => ArcadeAnchor.Right,
        _ => ArcadeAnchor.Centre,
    };
}
