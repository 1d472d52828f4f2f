/*
 * Immutable record scheduling a coin on one channel at a given cycle.
 */
namespace Dalvidex.Core;

public sealed record ScheduledCoinEvent(
    long Cycle,
    byte Channel);
