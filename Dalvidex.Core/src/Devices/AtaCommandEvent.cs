/*
 * Holds one logged disk command with its sequence, opcode and target sectors.
 */
namespace Dalvidex.Core.Devices;

public sealed record AtaCommandEvent(
    long SequenceNumber,
    byte Opcode,
    string Name,
    int SectorCount,
    uint Lba,
    byte Device);
