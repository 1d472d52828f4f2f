/*
 * Reasons an autoplay soak run ends, plus None.
 */
namespace Dalvidex.Core.Soak;

public enum AutoplayStopReason
{
    None,
    ReachedGameLimit,
    DriftExceeded,
    Stuck
}
