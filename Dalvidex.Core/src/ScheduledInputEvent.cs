/*
 * Immutable record scheduling a named input to go down or up at a cycle.
 */
namespace Dalvidex.Core;

public sealed record ScheduledInputEvent(
    long Cycle,
    string Name,
    bool Down);
