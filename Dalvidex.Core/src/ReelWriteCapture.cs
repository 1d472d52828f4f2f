/*
 * Immutable record of one captured reel write, with its value and FrameReturns list.
 */
using System.Collections.Generic;

namespace Dalvidex.Core;

public sealed record ReelWriteCapture(
    long Cycle,
    uint Pc,
    uint Address,
    int Width,
    uint Value,
    IReadOnlyList<uint> FrameReturns);
