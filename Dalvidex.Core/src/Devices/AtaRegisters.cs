/*
 * Offsets of the ATA registers within the card's 0x20-byte window. Registers sit two bytes apart
 * on the 16-bit bus: the task file fills 0x00 to 0x0F, and the control block starts at 0x10, so
 * its alternate status and device control register (control block register 6) is at 0x1C.
 */
namespace Dalvidex.Core.Devices;

public static class AtaRegisters
{
    public const uint Data = 0x00;
    public const uint ErrorOrFeature = 0x02;
    public const uint SectorCount = 0x04;
    public const uint LbaLow = 0x06;
    public const uint LbaMid = 0x08;
    public const uint LbaHigh = 0x0A;
    public const uint Device = 0x0C;
    public const uint StatusOrCommand = 0x0E;
    /// <summary>
    /// Read side of the control block register: status without acknowledging the interrupt.
    /// </summary>
    public const uint AlternateStatus = 0x1C;
    /// <summary>
    /// The same register written: device control.
    /// </summary>
    public const uint DeviceControlOrAltStatus = 0x1C;
}
