using Dalvidex.Core.Devices;

namespace Dalvidex.Tests.Core;

public class CcTalkCodecTests
{
    [Fact]
    public void Build_SumsTheFrameToZeroAndIsValidRefusesAnyChangedByte()
    {
        var frame = CcTalkCodec.Build(2, 1, 231, [0xFF, 0x01]);

        Assert.Equal([2, 2, 1, 231, 0xFF, 0x01, 20], frame);
        Assert.True(CcTalkCodec.IsValid(frame));
        for (var index = 0; index < frame.Length; index++)
        {
            var changed = (byte[])frame.Clone();
            changed[index] ^= 0x10;
            Assert.False(CcTalkCodec.IsValid(changed));
        }
        Assert.False(CcTalkCodec.IsValid(frame[..^1]));
    }

    [Fact]
    public void Crc16Frame_CarriesTheCrcInTheSourceAndLastBytesAndIsValidRefusesAChange()
    {
        // The CRC-16 is 0x1021 from 0 with no reflection or final complement (XMODEM's check value).
        Assert.Equal(0x31C3, CcTalkEncryption.Crc16("123456789"u8));

        var frame = CcTalkCodec.BuildCrc16(40, 159, [0xA7, 0x00]);
        var crc = CcTalkEncryption.Crc16([40, 2, 159, 0xA7, 0x00]);

        Assert.Equal([40, 2, (byte)crc, 159, 0xA7, 0x00, (byte)(crc >> 8)], frame);
        Assert.True(CcTalkCodec.IsValidCrc16(frame));
        frame[4] ^= 1;
        Assert.False(CcTalkCodec.IsValidCrc16(frame));
    }
}
