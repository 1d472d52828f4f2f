/*
 * Holds per-offset read and write counts and the last value, settable only within this assembly.
 */
namespace Dalvidex.Core.Devices;

public sealed class FpgaOffsetStatistics
{
    public long ReadCount { get; internal set; }
    public long WriteCount { get; internal set; }
    public uint LastValue { get; internal set; }
}
