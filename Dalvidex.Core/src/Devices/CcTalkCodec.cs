/*
 * Builds and checks ccTalk frames laid out as destination, data length, source, header, data and a
 * trailing check byte. There are two variants: an additive checksum that makes all bytes sum to
 * zero modulo 256, and a CRC-16 variant whose low byte replaces the source byte and whose high
 * byte comes last.
 */
namespace Dalvidex.Core.Devices;

public static class CcTalkCodec
{
    public static byte[] Build(byte destination, byte source, byte header, ReadOnlySpan<byte> data)
    {
        if (data.Length > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(data), "ccTalk data is limited to 255 bytes.");
        }
        var packet = new byte[data.Length + 5];
        packet[0] = destination;
        packet[1] = checked((byte)data.Length);
        packet[2] = source;
        packet[3] = header;
        data.CopyTo(packet.AsSpan(4));
        // Example: destination 2, no data, source 1 and header 254 sum to 257, so the checksum is
        // 255 and the whole frame sums to 512, which is 0 modulo 256.
        packet[^1] = ComputeChecksum(packet.AsSpan(0, packet.Length - 1));
        return packet;
    }

    public static bool IsValid(ReadOnlySpan<byte> packet)
    {
        // The length test runs first, so a span shorter than two bytes never reaches packet[1].
        if (packet.Length < 5 || packet.Length != packet[1] + 5)
        {
            return false;
        }
        int sum = 0;
        foreach (byte value in packet)
        {
            unchecked { sum += value; }
        }
        return unchecked((byte)sum) == 0;
    }

    public static bool IsValidCrc16(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 5 || packet.Length != packet[1] + 5)
        {
            return false;
        }
        // The CRC covers destination, length, header and data, skipping the source slot and the
        // final byte because those two hold the CRC itself.
        var checked_ = new byte[packet.Length - 2];
        checked_[0] = packet[0];
        checked_[1] = packet[1];
        packet[3..^1].ToArray().CopyTo(checked_, 2);
        ushort expected = CcTalkEncryption.Crc16(checked_);
        return packet[2] == (byte)expected && packet[^1] == (byte)(expected >> 8);
    }

    public static byte[] BuildCrc16(byte destination, byte header, ReadOnlySpan<byte> data)
    {
        if (data.Length > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(data), "ccTalk data is limited to 255 bytes.");
        }
        var packet = new byte[data.Length + 5];
        packet[0] = destination;
        packet[1] = checked((byte)data.Length);
        packet[3] = header;
        data.CopyTo(packet.AsSpan(4));
        var checked_ = new byte[packet.Length - 2];
        checked_[0] = packet[0];
        checked_[1] = packet[1];
        packet.AsSpan(3, packet.Length - 4).CopyTo(checked_.AsSpan(2));
        ushort checksum = CcTalkEncryption.Crc16(checked_);
        packet[2] = (byte)checksum;
        packet[^1] = (byte)(checksum >> 8);
        return packet;
    }

    public static byte ComputeChecksum(ReadOnlySpan<byte> packetWithoutChecksum)
    {
        int sum = 0;
        foreach (byte value in packetWithoutChecksum)
        {
            unchecked { sum += value; }
        }
        return unchecked((byte)-sum);
    }
}
