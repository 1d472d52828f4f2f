/*
 * The ccTalk ports a bus or device can be reached on: port 0 is the default, and the two UARTs
 * attach as ports 1 and 2.
 */
namespace Dalvidex.Core.Devices;

public static class CcTalkPort
{
    public const int Count = 3;

    public static void Validate(int port)
    {
        if (port is < 0 or >= Count)
        {
            throw new ArgumentOutOfRangeException(nameof(port), port, $"A ccTalk port must be in the range 0..{Count - 1}.");
        }
    }
}
