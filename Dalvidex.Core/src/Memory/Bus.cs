/*
 * Gives bus access directions, logged bus event kinds, and an interface for byte, word and long
 * reads and writes at 32-bit addresses.
 */
namespace Dalvidex.Core.Memory;

public enum AccessDirection
{
    Read,
    Write
}

public enum BusEventKind
{
    BootFlash,
    Gpu,
    UnmappedAccess
}

public interface IBus
{
    byte ReadByte(uint address);
    ushort ReadWord(uint address);
    uint ReadLong(uint address);
    void WriteByte(uint address, byte value);
    void WriteWord(uint address, ushort value);
    void WriteLong(uint address, uint value);
}
