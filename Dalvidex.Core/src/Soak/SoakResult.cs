/*
 * Holds the counters and samples a soak run collects, stored as init-only values, plus properties
 * that derive further figures from them on every read. The report reads both kinds. The derived
 * properties compute the cycle statistics, the pass verdict, the return to player, the
 * reel-display check status and the validator description. Because they are derived, they always
 * agree with the stored values and are never set separately.
 */
using System.Linq;

namespace Dalvidex.Core.Soak;

/// <summary>
/// Required members must be set in the object initializer; the others default to zero, false or an
/// empty channel list.
/// </summary>
public sealed class SoakResult
{
    public required int GamesRequested { get; init; }

    public required int GamesPlayed { get; init; }

    /// <summary>Total emulated milliseconds, boot included.</summary>
    public required long Milliseconds { get; init; }

    /// <summary>
    /// Emulated milliseconds before the machine first became playable.
    /// </summary>
    public required long BootMilliseconds { get; init; }

    /// <summary>False when the machine never reached a playable state.</summary>
    public required bool BecamePlayable { get; init; }

    /// <summary>
    /// Staked and Won are whole pence, which the report prints with a p suffix.
    /// </summary>
    public required int Staked { get; init; }

    public required int Won { get; init; }

    /// <summary>Coins the validator accepted this run alone.</summary>
    public required int CoinsAccepted { get; init; }

    public required int CoinsRefused { get; init; }

    public required int CoinsDispensed { get; init; }

    /// <summary>The validator channel the soak offers coins on.</summary>
    public int OfferedChannel { get; init; }

    /// <summary>Channels the board was seen to open, in first-seen order.</summary>
    public IReadOnlyList<int> EverAcceptingChannels { get; init; } = Array.Empty<int>();

    /// <summary>What was observed about the board's channel state, for the report.</summary>
    public string ValidatorOpening =>
        $"offering channel {OfferedChannel}; the board " + (EverAcceptingChannels.Count == 0
            ? "NEVER OPENED A CHANNEL, so it was never offered a coin and refused none"
            : "opened " + string.Join(",", EverAcceptingChannels));

    /// <summary>Starts pressed, first start plus transfers taken.</summary>
    public required int StartPresses { get; init; }

    public required int NudgePresses { get; init; }

    /// <summary>Holds pressed.</summary>
    public int HoldPresses { get; init; }

    /// <summary>Holds the ROM latched first time, no retry needed.</summary>
    public int HoldsConfirmed { get; init; }

    /// <summary>Holds pressed again because the first did not take.</summary>
    public int HoldRetries { get; init; }

    /// <summary>Holds that never latched.</summary>
    public int HoldsAbandoned { get; init; }

    /// <summary>Offers dropped because the reels started moving while the press was in flight.</summary>
    public int HoldOffersAbandonedOnMovement { get; init; }

    /// <summary>
    /// Ticks where the ROM's nudge counter and the NUDGE lamps disagreed about offering one.
    /// </summary>
    public int OfferSignalDisagreements { get; init; }

    /// <summary>Holds of a paying combination's symbols.</summary>
    public int HoldWinPresses { get; init; }

    /// <summary>Holds of a high-card pair, corner or middle.</summary>
    public int HoldPairPresses { get; init; }

    /// <summary>Holds of a card that left nothing better to hold.</summary>
    public int HoldSinglePresses { get; init; }

    /// <summary>Nudge offers declined outright, on a high card or with no hold worth making.</summary>
    public int HoldOffersDeclined { get; init; }

    public required int CollectPresses { get; init; }

    public required IReadOnlyList<long> CycleMilliseconds { get; init; }

    /// <summary>
    /// Min throws on an empty sequence, so an empty sample reports 0.
    /// </summary>
    public long ShortestCycleMilliseconds => CycleMilliseconds.Count == 0 ? 0 : CycleMilliseconds.Min();

    public long MedianCycleMilliseconds
    {
        get
        {
            if (CycleMilliseconds.Count == 0) return 0;

            // Order returns a sorted sequence and leaves the source unchanged. Indexing at Length
            // / 2 takes the middle sample for odd counts and the upper of the two middle samples
            // for even counts. For example, 400, 100, 300, 200 sorts to 100, 200, 300, 400, and
            // the median is 300.
            var ordered = CycleMilliseconds.Order().ToArray();
            return ordered[ordered.Length / 2];
        }
    }

    public required CabinetAccountingSnapshot Accounting { get; init; }

    public required IReadOnlyList<SoakFinding> Findings { get; init; }

    /// <summary>
    /// True when both the reel bands and the ROM symbol-index addresses are known, so the
    /// reel display could be checked.
    /// </summary>
    public bool ReelDisplayChecked => ReelDisplayBandsKnown && ReelDisplayIndexAddressesKnown;

    public bool ReelDisplayBandsKnown { get; init; }

    public bool ReelDisplayIndexAddressesKnown { get; init; }

    /// <summary>
    /// Any finding fails the run, warnings included. Playing more games than requested still counts
    /// as enough.
    /// </summary>
    public bool Passed => Findings.Count == 0 && GamesPlayed >= GamesRequested;

    /// <summary>
    /// Return to player for this run alone. The target payout only converges over very
    /// large numbers of games, so this number is printed, never asserted.
    /// </summary>
    public double ReturnToPlayer => Staked == 0 ? 0 : (double)Won / Staked;
}
