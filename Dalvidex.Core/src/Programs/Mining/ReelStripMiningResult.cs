using System.Collections.Generic;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Aggregated output of the read-only reel strip mining stage for a program.
/// </summary>
public sealed record ReelStripMiningResult(
    IReadOnlyList<MinedReelStrip> Reels,
    IReadOnlyDictionary<uint, MinedReelSymbolIdentity> SymbolIdentities,
    string? FailureReason)
{
    /// <summary>
    /// True when at least one reel produced a candidate strip and the stage
    /// did not encounter a hard failure.
    /// </summary>
    public bool IsMined => Reels.Count > 0 && FailureReason is null;
}
