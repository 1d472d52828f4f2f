using Dalvidex.Core.Reels;

namespace Dalvidex.Core.Soak;

/// <summary>
/// The nudge vector the observation framework presses, as data rather than the loop that
/// walks it. A plan names what it expects to see and how many presses that is; the walker
/// presses them and compares.
/// </summary>
public sealed record NudgePlan(
    string Symbol,
    int Rank,
    int MatchCount,
    IReadOnlyList<int> Presses)
{
    /// <summary>
    /// Whether the plan expects three alike on the payline.
    /// </summary>
    public bool IsWinningLine => MatchCount == 3;
}
