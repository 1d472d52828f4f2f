/*
 * Pairs the program counter with the opcode found there for one executed instruction.
 */
namespace Dalvidex.Core.Cpu;

public readonly record struct ExecutedInstruction(uint Pc, ushort Opcode);
