using Dalvidex.Core.Reels;

namespace Dalvidex.Core.Soak;

/// <summary>
/// The hold permutation the observation framework exercises, as data rather than the loop
/// that walks it. A plan names what it expects to keep and how many reels that is; it never
/// presses anything.
/// </summary>
public static class HoldPlanner
{
    /// <summary>
    /// Plans the hold for one payout's final combination, or null when it is not three reels.
    ///
    /// The symbol kept is the win symbol on the payline with the most matches, the highest
    /// rank breaking ties; the plan keeps every reel showing it. Nothing is kept when no
    /// ranked win symbol shows, or after a losing nudge when fewer than three match.
    /// </summary>
    public static HoldPlan? Plan(IReadOnlyList<NudgePlanReel> reels, bool afterLosingNudge = false)
    {
        ArgumentNullException.ThrowIfNull(reels);

        if (reels.Count != 3)
        {
            return null;
        }

        if (reels.Select(reel => reel.ReelIndex).Distinct().Count() != reels.Count)
        {
            throw new ArgumentException("Each hold reel index must be unique.", nameof(reels));
        }

        var symbols = reels.Select(reel => reel.Strip[reel.PaylineIndex]).ToArray();
        var symbol = string.Empty;
        var rank = 0;
        var tradeCount = 0;
        foreach (var definition in symbols)
        {
            if (!string.Equals(definition.Kind, "win", StringComparison.Ordinal))
            {
                continue;
            }

            if (definition.Rank is not { } definitionRank)
            {
                continue;
            }

            // The highest trade count wins; among equal trade counts, the highest rank.
            var trades = symbols.Count(other => string.Equals(other.Name, definition.Name, StringComparison.Ordinal));
            if (trades < tradeCount || (trades == tradeCount && definitionRank <= rank))
            {
                continue;
            }

            symbol = definition.Name;
            rank = definitionRank;
            tradeCount = trades;
        }

        if (afterLosingNudge && tradeCount != 3)
        {
            // After a losing nudge, nothing short of three alike is kept.
            return new HoldPlan(symbol, rank, 0, []);
        }

        if (tradeCount == 0)
        {
            return new HoldPlan(symbol, rank, tradeCount, []);
        }

        var kept = reels
            .Where((_, index) => string.Equals(symbols[index].Name, symbol, StringComparison.Ordinal))
            .Select(reel => reel.ReelIndex)
            .ToArray();

        return new HoldPlan(symbol, rank, tradeCount, Array.AsReadOnly(kept));
    }
}

/// <summary>
/// A hold the framework will ask the cabinet to make: the symbol it keeps, its rank, how
/// many payline reels show it, and the indices of the reels kept, in the order the reels
/// were given.
/// </summary>
public sealed record HoldPlan(
    string Symbol,
    int Rank,
    int MatchCount,
    IReadOnlyList<int> Reels)
{
    /// <summary>
    /// Three reels kept — three alike.
    /// </summary>
    public bool KeepsAWin => Reels.Count == 3;

    /// <summary>Two reels kept — two alike.</summary>
    public bool KeepsAPair => Reels.Count == 2;

    /// <summary>One reel kept.</summary>
    public bool KeepsASingle => Reels.Count == 1;
}
