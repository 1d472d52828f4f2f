/*
 * A ccTalk peripheral takes one byte at a time and returns bytes; also lists UART attachment
 * kinds.
 */
namespace Dalvidex.Core.Devices;

public interface ICcTalkPeripheral
{
    byte[]? ReceiveByte(byte value, long cycle, int port = 0);
    void Reset();
}

public enum UartAttachment
{
    CcTalk,
    Link
}
