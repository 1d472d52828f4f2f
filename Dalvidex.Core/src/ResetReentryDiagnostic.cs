/*
 * Immutable record of one reset re-entry, holding a register snapshot and recent executed
 * instructions.
 */
using Dalvidex.Core.Cpu;

namespace Dalvidex.Core;

public sealed record ResetReentryDiagnostic(
    long SequenceNumber,
    long Instruction,
    long Cycle,
    ColdfireRegisterSnapshot Registers,
    IReadOnlyList<ExecutedInstruction> RecentInstructions);
