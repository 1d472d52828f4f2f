/*
 * Holds trace diagnostics: whether a tight loop was detected, with its period and read addresses,
 * and a per-opcode tally that remembers the first address seen.
 */
using System.Collections.Generic;

namespace Dalvidex.Core.Cpu;

public sealed record TightLoopResult(
    bool Detected,
    int Period,
    IReadOnlyList<uint> ReadAddresses);

public sealed class OpcodeDiagnostic
{
    internal OpcodeDiagnostic(uint pc, ushort opcode, string mnemonic)
    {
        FirstPc = pc;
        Opcode = opcode;
        Mnemonic = mnemonic;
        // A new entry stands for its first sighting, so the tally starts at one.
        Count = 1;
    }

    public uint FirstPc { get; }
    public ushort Opcode { get; }
    public string? Mnemonic { get; }
    /// <summary>
    /// Only code in this assembly can raise the count after creation.
    /// </summary>
    public long Count { get; internal set; }
}
