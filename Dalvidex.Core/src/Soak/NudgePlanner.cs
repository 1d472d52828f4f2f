/*
 * Tries every way to split the available nudge presses across three reels and reads the payline
 * symbols each split produces from the reels' strips. It keeps the plan with the most matching win
 * symbols, then the highest rank, then the fewest presses. Plan seeds a shared array of nudge
 * counts, the recursive Search fills it one reel at a time, and Evaluate turns each full
 * assignment into a NudgePlan. NudgePlanReel supplies each reel's copied strip and current payline
 * stop, built directly or from a catalog.
 */
namespace Dalvidex.Core.Soak;

using Dalvidex.Core.Reels;

/// <summary>
/// Plans the next press of DALVIDEX's nudge facility from the three visible reels.
/// </summary>
public static class NudgePlanner {
    /// <summary>The number of reels on the payline.</summary>
    public const int PaylineReelCount = 3;

    /// <summary>
    /// Chooses the live reels after spending up to <paramref name="nudgesRemaining"/> presses.
    /// </summary>
    /// <param name="reels">The visible reels in mechanical order.</param>
    /// <param name="nudgesRemaining">The maximum number of nudge presses available.</param>
    /// <param name="protectCurrentWin">
    /// Preserve the present line rather than dropping it to waste presses on a higher one.
    /// </param>
    /// <returns>A press plan, or <see langword="null"/> when <paramref name="reels"/> is not a three-reel frame.</returns>
    public static NudgePlan? Plan(
        IReadOnlyList<NudgePlanReel> reels,
        int nudgesRemaining,
        bool protectCurrentWin = true) {

        ArgumentNullException.ThrowIfNull(reels);
        ArgumentOutOfRangeException.ThrowIfNegative(nudgesRemaining);

        if (reels.Count != PaylineReelCount) {
            return null;
        }

        // Duplicates are checked only after the count check, so a list of the wrong size returns
        // null even if its indices repeat.
        if (reels.Select(static reel => reel.ReelIndex).Distinct().Count() != reels.Count) {
            throw new ArgumentException("Each nudge reel index must be unique.", nameof(reels));
        }

        // All-zero counts evaluate the line as it stands, as a plan with no presses.
        int[] nudges = new int[reels.Count];
        NudgePlan current = Evaluate(reels, nudges);
        // With protection on, a winning current line comes back as it is, even when a higher line
        // is reachable. With protection off, the zero-press line competes in the search like any
        // other.
        if (protectCurrentWin && current.IsWinningLine) {
            return current;
        }

        // best tracks the top plan over all assignments, including zero presses. bestAnswer tracks
        // the top plan among those that press at least once.
        NudgePlan? best = null;
        NudgePlan? bestAnswer = null;

        // Tries every count from 0 to remaining for this reel and recurses with what is left, so
        // the total never exceeds nudgesRemaining. With 2 presses this visits the 10 triples that
        // sum to 2 or less, and the work grows roughly with the cube of nudgesRemaining.
        void Search(int reelOffset, int remaining) {
            if (reelOffset == reels.Count) {
                NudgePlan candidate = Evaluate(reels, nudges);
                // A tie on all three keys keeps the incumbent, so the first assignment found wins.
                // Reel 0's count varies slowest and starts at zero.
                if (IsBetter(candidate, best)) {
                    best = candidate;
                }

                if (candidate.Presses.Count > 0 && IsBetter(candidate, bestAnswer)) {
                    bestAnswer = candidate;
                }

                return;
            }

            for (int count = 0; count <= remaining; count++) {
                nudges[reelOffset] = count;
                Search(reelOffset + 1, remaining - count);
            }

            // Restoring zero leaves the shared array all-zero once the search returns.
            nudges[reelOffset] = 0;
        }

        Search(0, nudgesRemaining);

        // When no winning line is reachable, prefer a plan that makes at least one press.
        if (!(best?.IsWinningLine ?? false) && bestAnswer is not null) {
            return bestAnswer;
        }

        // Reached when a winning line was found or no press was possible; with nudgesRemaining
        // zero this is the unchanged current line.
        return best;
    }

    /// <summary>
    /// Orders plans by match count, then by rank, then by fewer presses. A null incumbent always
    /// loses.
    /// </summary>
    private static bool IsBetter(NudgePlan candidate, NudgePlan? incumbent) {
        return incumbent is null
            || candidate.MatchCount > incumbent.MatchCount
            || (candidate.MatchCount == incumbent.MatchCount && candidate.Rank > incumbent.Rank)
            || (candidate.MatchCount == incumbent.MatchCount && candidate.Rank == incumbent.Rank && candidate.Presses.Count < incumbent.Presses.Count);
    }

    private static NudgePlan Evaluate(IReadOnlyList<NudgePlanReel> reels, IReadOnlyList<int> nudges) {
        ReelSymbolDefinition[] symbols = new ReelSymbolDefinition[reels.Count];
        for (int index = 0; index < reels.Count; index++) {
            NudgePlanReel reel = reels[index];
            // Each press moves the visible stop back one place in strip order. With 20 stops,
            // payline 1 and 3 presses, 1 - 3 = -2 wraps to stop 18.
            symbols[index] = reel.Strip[Modulo(reel.PaylineIndex - nudges[index], reel.Strip.Count)];
        }

        string symbol = string.Empty;
        int rank = 0;
        int matchCount = 0;
        foreach (ReelSymbolDefinition definition in symbols) {
            // Only a symbol of kind win with a rank can name the line. Other symbols still count
            // as matches when they share its name.
            if (!string.Equals(definition.Kind, "win", StringComparison.Ordinal) || definition.Rank is null) {
                continue;
            }

            // The count includes the symbol itself, so it is at least 1.
            int count = symbols.Count(other => string.Equals(other.Name, definition.Name, StringComparison.Ordinal));
            // Keeps the symbol with the most matches and breaks equal counts by higher rank, so
            // two of symbol A beat one of a higher-ranked B. With no ranked win symbol, the plan
            // keeps an empty symbol, rank 0 and 0 matches.
            if (count < matchCount || (count == matchCount && definition.Rank.Value <= rank)) {
                continue;
            }

            symbol = definition.Name;
            rank = definition.Rank.Value;
            matchCount = count;
        }

        // Lists each reel's index once per nudge, grouped in input order. Counts [0, 2, 1] on
        // reels 0, 1, 2 give [1, 1, 2].
        int[] presses = reels
            .SelectMany((reel, index) => Enumerable.Repeat(reel.ReelIndex, nudges[index]))
            .ToArray();

        return new NudgePlan(symbol, rank, matchCount, Array.AsReadOnly(presses));
    }

    private static int Modulo(int value, int modulus) {
        // C# % keeps the sign of the dividend, so -2 % 20 is -2 and the correction gives 18.
        int result = value % modulus;
        return result < 0 ? result + modulus : result;
    }
}

/// <summary>One reel's mechanical order and currently visible payline position.</summary>
public sealed class NudgePlanReel {
    /// <summary>Creates one three-reel nudge-planning input.</summary>
    public NudgePlanReel(
        int reelIndex,
        IReadOnlyList<ReelSymbolDefinition> strip,
        int paylineIndex) {

        ArgumentOutOfRangeException.ThrowIfNegative(reelIndex);
        ArgumentNullException.ThrowIfNull(strip);
        if (strip.Count == 0) {
            throw new ArgumentException("A nudge reel strip cannot be empty.", nameof(strip));
        }

        // The payline stop must be a valid index into the strip.
        if (paylineIndex < 0 || paylineIndex >= strip.Count) {
            throw new ArgumentOutOfRangeException(nameof(paylineIndex));
        }

        ReelIndex = reelIndex;
        // The strip is copied, so later changes to the caller's list do not affect planning.
        Strip = Array.AsReadOnly(strip.ToArray());
        PaylineIndex = paylineIndex;
    }

    /// <summary>The physical reel index.</summary>
    public int ReelIndex { get; }

    /// <summary>The physical stop order of the reel.</summary>
    public IReadOnlyList<ReelSymbolDefinition> Strip { get; }

    /// <summary>The physical stop now visible on the payline.</summary>
    public int PaylineIndex { get; }

    /// <summary>
    /// Builds a nudge-planning reel from a verified catalogue.
    /// </summary>
    public static NudgePlanReel? FromCatalog(
        ReelStripCatalog catalog,
        int reelIndex,
        int paylineIndex) {

        ArgumentNullException.ThrowIfNull(catalog);

        // Returns null when the catalog has no entry for this reel. An out-of-range paylineIndex
        // still throws from the constructor.
        if (!catalog.TryGetReel(reelIndex, out ReelStripDefinition definition) || definition is null) {
            return null;
        }

        // Resolves each strip entry to a symbol definition through the catalog for this reel.
        ReelSymbolDefinition[] strip = definition.Symbols
            .Select(symbol => catalog.GetSymbol(reelIndex, symbol))
            .ToArray();
        return new NudgePlanReel(reelIndex, strip, paylineIndex);
    }
}
