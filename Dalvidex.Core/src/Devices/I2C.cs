/*
 * Defines an I2C target driven by start, byte transfer and stop calls, plus the kinds of bus
 * events.
 */
namespace Dalvidex.Core.Devices;

/// <summary>
/// An I2C target.  <see cref="Start"/> returns ACK (true) or NACK (false).
/// </summary>
public interface II2cSlave
{
    bool Start(bool read);
    bool WriteByte(byte value);
    byte ReadByte();
    void Stop();
}

public enum I2cBusEventKind
{
    Start,
    RepeatedStart,
    Address,
    Write,
    Read,
    Stop
}
