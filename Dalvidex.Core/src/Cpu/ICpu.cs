/*
 * Operand widths carry their byte counts as values; interrupt sources expose a level and a vector,
 * and trace sinks receive the instruction count, cycle, PC and opcode.
 */
namespace Dalvidex.Core.Cpu;

internal enum OperandSize
{
    Byte = 1,
    Word = 2,
    Long = 4
}

internal enum EffectiveAddressKind
{
    DataRegister,
    AddressRegister,
    Memory,
    Immediate
}

public interface IInterruptSource
{
    /// <summary>The current pending level, or 0 for none.</summary>
    int PendingLevel { get; }
    /// <summary>Returns the vector for the given pending level.</summary>
    byte Vector(int level);
}

public interface ITraceSink
{
    void Trace(long instruction, long cycle, uint pc, ushort opcode);
}
