/*
 * Derives station order and geometry from a layout manifest. StationBoards and PointerBoards
 * produce ordered board lists, and BoardBoxes computes each board's bounding box from its
 * elements. Step and BoardAt then cycle focus through a list or hit-test a point against the
 * boxes. Callers pass one of the ordered lists so that cycling and hit-testing follow the same
 * order.
 */
using Dalvidex.Layout;

namespace Dalvidex.WinUI.Rendering;

public static class StationFocus
{
    /// <summary>
    /// Returns the distinct boards holding a Program ROM, in ascending order, or an empty list when
    /// there are none.
    /// </summary>
    public static IReadOnlyList<int> StationBoards(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        List<int> boards = [];
        foreach (RomBinding rom in manifest.Roms)
        {
            if (rom.Role == RomRole.Program && !boards.Contains(rom.Board))
            {
                boards.Add(rom.Board);
            }
        }
        boards.Sort();
        return boards;
    }

    /// <summary>
    /// A board is classed by the role of the first ROM seen for it: Data puts it in the front group
    /// and any other role in the back group, each sorted. For example, roms (2 Data), (1 Program),
    /// (2 Program), (0 Data) give [0, 2, 1].
    /// </summary>
    public static IReadOnlyList<int> PointerBoards(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!manifest.Roms.Any(static rom => rom.Role == RomRole.Program))
        {
            return [];
        }
        List<int> owned = [];
        List<int> loaded = [];
        foreach (RomBinding rom in manifest.Roms)
        {
            List<int> target = rom.Role == RomRole.Data ? owned : loaded;
            if (!owned.Contains(rom.Board) && !loaded.Contains(rom.Board))
            {
                target.Add(rom.Board);
            }
        }

        owned.Sort();
        loaded.Sort();
        owned.AddRange(loaded);
        return owned;
    }

    public static IReadOnlyDictionary<int, BoardBounds> BoardBoxes(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // A single shared background spans the whole cabinet and is left out; otherwise
        // each board's own background counts toward the box for its screen.
        bool cabinetLevel = manifest.Elements.OfType<BackgroundElement>().Count() == 1;
        Dictionary<int, (double left, double top, double right, double bottom)> extents = [];
        foreach (LayoutElement element in manifest.Elements)
        {
            if (cabinetLevel && element is BackgroundElement)
            {
                continue;
            }
            // Negative sizes count as zero, so an element never pulls its box's right or bottom
            // edge to the left of, or above, its own origin.
            double right = element.X + Math.Max(0, element.Width);
            double bottom = element.Y + Math.Max(0, element.Height);
            if (extents.TryGetValue(element.Board, out (double left, double top, double right, double bottom) seen))
            {
                extents[element.Board] = (
                    Math.Min(seen.left, element.X), Math.Min(seen.top, element.Y),
                    Math.Max(seen.right, right), Math.Max(seen.bottom, bottom));
            }
            else
            {
                extents[element.Board] = (element.X, element.Y, right, bottom);
            }
        }

        Dictionary<int, BoardBounds> boxes = new(extents.Count);
        foreach ((int board, (double left, double top, double right, double bottom)) in extents)
        {
            // For example, elements (10,20,100x50) and (50,0,100x30) on one board give left 10,
            // top 0, right 150 and bottom 70, which is a 140x70 box.
            boxes[board] = new BoardBounds(left, top, right - left, bottom - top);
        }
        return boxes;
    }

    public static int Step(IReadOnlyList<int> boards, int current, bool forward)
    {
        ArgumentNullException.ThrowIfNull(boards);
        if (boards.Count == 0)
        {
            return current;
        }
        int index = -1;
        for (int i = 0; i < boards.Count; i++)
        {
            if (boards[i] == current)
            {
                index = i;
                break;
            }
        }
        // A current board that is not in the list restarts at the near end for the direction of
        // travel.
        if (index < 0)
        {
            return forward ? boards[0] : boards[^1];
        }

        int next = forward ? index + 1 : index - 1;
        // Wraps both ways: with boards [1, 3, 5], forward from 5 gives 3 % 3 = 0, which is board
        // 1, and backward from 1 gives (-1 % 3 + 3) % 3 = 2, which is board 5.
        return boards[(next % boards.Count + boards.Count) % boards.Count];
    }

    public static int? BoardAt(IReadOnlyDictionary<int, BoardBounds> boxes, IReadOnlyList<int> boards, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        ArgumentNullException.ThrowIfNull(boards);
        foreach (int board in boards)
        {
            if (boxes.TryGetValue(board, out BoardBounds box) && box.Contains(x, y))
            {
                // First hit in station order wins.
                return board;
            }
        }
        // Null when the point is in no listed board's box, including when only unlisted boards'
        // boxes contain it.
        return null;
    }
}
