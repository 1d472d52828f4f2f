/*
 * Provides an interrupt source that always reports level zero and vector zero, plus a record
 * describing each delivered interrupt.
 */
namespace Dalvidex.Core.Cpu;

public sealed class NullInterruptSource : IInterruptSource
{
    public int PendingLevel => 0;
    public byte Vector(int level) => 0;
}

public sealed record InterruptDelivery(long SequenceNumber, long Cycle, int Level, byte Vector, uint ReturnPc);
