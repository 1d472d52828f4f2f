/*
 * Value record for one device error: its cycle, Pc, device id, fault bitmap and frame returns.
 */
namespace Dalvidex.Core;

public sealed record DeviceErrorCapture(
    long Cycle,
    uint Pc,
    int DeviceId,
    uint FaultBitmap,
    IReadOnlyList<uint> FrameReturns);
