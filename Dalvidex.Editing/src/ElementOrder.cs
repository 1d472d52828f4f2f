/*
 * Computes a new draw order of element ids without touching any model. The selected ids are lifted
 * out as a block, then reinserted just beyond the nearest unselected id on the chosen side. Later
 * positions in the list are treated as further front.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>Moves one or more elements a single step in the z-order draw stack, keeping their relative order.</summary>
public static class ElementOrder
{
    /// <summary>
    /// Moves the selected ids in <paramref name="order"/> as one block, keeping their own
    /// internal order, past the nearest unselected element beyond the frontmost selected
    /// one (<paramref name="towardsFront"/>) or before the backmost selected one
    /// (otherwise). When there is no such element, or nothing in
    /// <paramref name="order"/> is selected, the order comes back unchanged.
    /// </summary>
    public static IReadOnlyList<string> MoveSelectionOneStep(
        IReadOnlyList<string> order,
        IEnumerable<string> selectedIds,
        bool towardsFront)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(selectedIds);

        var selected = selectedIds.ToHashSet(StringComparer.Ordinal);
        // The block keeps the sequence the ids have in order, not the sequence of the selection;
        // selected ids missing from order are ignored.
        string[] moving = [.. order.Where(selected.Contains)];
        if (moving.Length == 0)
        {
            return [.. order];
        }

        int selectionIndex = towardsFront
            ? order.FindLastIndex(selected.Contains)
            : order.FindIndex(selected.Contains);
        string? neighbour = towardsFront
            ? order.Skip(selectionIndex + 1).FirstOrDefault(id => !selected.Contains(id))
            : order.Take(selectionIndex).LastOrDefault(id => !selected.Contains(id));
        if (neighbour is null)
        {
            return [.. order];
        }

        // For example, take order a, B, c, D, e with B and D selected, moving towards the front.
        // The neighbour is e and remaining is a, c, e, so the slot is 2 + 1 = 3 and the result is
        // a, c, e, B, D. Both c and e end up behind the block.
        List<string> remaining = [.. order.Where(id => !selected.Contains(id))];
        int slot = remaining.FindIndex(id => string.Equals(id, neighbour, StringComparison.Ordinal));
        if (towardsFront)
        {
            slot++;
        }

        remaining.InsertRange(slot, moving);
        return remaining;
    }

    private static int FindIndex(this IReadOnlyList<string> order, Predicate<string> match)
    {
        for (int i = 0; i < order.Count; i++)
        {
            if (match(order[i]))
            {
                return i;
            }
        }

        return -1;
    }

    private static int FindLastIndex(this IReadOnlyList<string> order, Predicate<string> match)
    {
        for (int i = order.Count - 1; i >= 0; i--)
        {
            if (match(order[i]))
            {
                return i;
            }
        }

        return -1;
    }
}
