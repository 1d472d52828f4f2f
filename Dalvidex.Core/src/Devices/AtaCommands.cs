/*
 * The ATA command opcodes the card answers. Recalibrate is the first of the 0x10 to 0x1F range
 * that completes with no data phase.
 */
namespace Dalvidex.Core.Devices;

public static class AtaCommands
{
    public const byte Recalibrate = 0x10;
    public const byte Read = 0x20;
    public const byte ReadRetry = 0x21;
    public const byte Write = 0x30;
    public const byte WriteRetry = 0x31;
    public const byte InitializeDeviceParameters = 0x91;
    public const byte Identify = 0xEC;
    public const byte SetFeatures = 0xEF;
}
