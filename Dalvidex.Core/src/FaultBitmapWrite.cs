/*
 * Value record for one fault bitmap write: its cycle, address, width, value and frame returns.
 */
namespace Dalvidex.Core;

public sealed record FaultBitmapWrite(
    long Cycle,
    uint Address,
    int Width,
    uint Value,
    IReadOnlyList<uint> FrameReturns);
