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

    [Theory]
    [InlineData(new byte[] { 0x01 })]
    [InlineData(new byte[] { 0xA7, 0x00, 0x10, 0x03 })]
    [InlineData(new byte[] { 0xFE, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0, 0x0F, 0x55 })]
    public void EncryptedFrame_RoundTripsThroughItsCrcAndCipher(byte[] body)
    {
        var crcFrame = CcTalkCodec.BuildCrc16(40, 159, body);
        Assert.True(CcTalkCodec.IsValidCrc16(crcFrame));
        crcFrame[^2] ^= 1;
        Assert.False(CcTalkCodec.IsValidCrc16(crcFrame));

        // The shipped key is a zero placeholder (the deployment key is supplied separately), and
        // with a zero bit selector on the last byte the cipher drops that byte's low bit; so the
        // round trip runs under a test key whose selectors are all non-zero.
        var key = (byte[])typeof(CcTalkEncryption)
            .GetField("Key", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .GetValue(null)!;
        var shipped = (byte[])key.Clone();
        byte[] testKey = [0, 3, 5, 1, 7, 2, 6, 4, 1, 5, 3, 0x0A, 4, 0x06, 0x05, 0x0C, 0x5A];
        testKey.CopyTo(key, 0);
        try
        {
            var scrambled = (byte[])body.Clone();
            CcTalkEncryption.Encrypt(scrambled);
            Assert.NotEqual(body, scrambled);
            CcTalkEncryption.Decrypt(scrambled);
            Assert.Equal(body, scrambled);
        }
        finally
        {
            shipped.CopyTo(key, 0);
        }
    }
}
