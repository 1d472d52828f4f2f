/*
 * Builds S-record lines by hand and checks two things. S19Image.Load must flatten the data records
 * into one zero-filled block from the lowest address and keep the S7 entry. Parse must reject a
 * bad record with a message naming its line, counted from 1.
 */
using Dalvidex.Core.Memory;

namespace Dalvidex.Tests.Core;

public class S19ImageTests
{
    /// <summary>An S-record line: byte count, address, data and the ones' complement checksum.</summary>
    internal static string Record(char type, uint address, int addressBytes, params byte[] data)
    {
        // The count byte covers the address, the data and the checksum byte, hence the +1.
        var bytes = new List<byte> { (byte)(addressBytes + data.Length + 1) };
        // The address goes out most significant byte first: four address bytes give shifts of 24,
        // 16, 8 and 0.
        for (var shift = (addressBytes - 1) * 8; shift >= 0; shift -= 8)
            bytes.Add((byte)(address >> shift));
        bytes.AddRange(data);
        // Sum yields an int, and the cast keeps the low byte of its complement. For example, the
        // S7 record for 0x60000008 sums 0x05+0x60+0x08 = 0x6D and gets the checksum 0x92.
        var checksum = (byte)~bytes.Sum(value => value);
        return $"S{type}{Convert.ToHexString([.. bytes])}{checksum:X2}";
    }

    [Fact]
    public void Load_FlattensRecordsFromTheLowestAddressAndKeepsTheEntry()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path,
        [
            Record('0', 0, 2, "HDR"u8.ToArray()),
            Record('3', 0x6000_0000, 4, 0x50, 0x00, 0x20, 0x00, 0x60, 0x00, 0x00, 0x08),
            Record('3', 0x6000_000C, 4, 0x4E, 0x71),
            Record('7', 0x6000_0008, 4),
        ]);

        var image = S19Image.Load(path);
        File.Delete(path);

        Assert.Equal(0x6000_0000u, image.BaseAddress);
        Assert.Equal(0x6000_0008u, image.EntryAddress);
        // The header record's text is not part of the data; the image holds only the two S3
        // records.
        Assert.Equal([0x50, 0x00, 0x20, 0x00, 0x60, 0x00, 0x00, 0x08, 0, 0, 0, 0, 0x4E, 0x71], image.Data);
        // The records leave 0x60000008 to 0x6000000B unwritten, so four zero bytes fill that span
        // and are counted as gaps.
        Assert.Equal(4, image.GapCount);
        Assert.Equal(64, image.Sha256.Length);
    }

    [Theory]
    [InlineData("S3080000000001020300", "checksum mismatch")]
    [InlineData("S3090000000001020300", "record length")]
    [InlineData("S5030001FB", "unsupported record type S5")]
    public void Parse_RejectsAMalformedRecordNamingItsLine(string bad, string reason)
    {
        var error = Assert.Throws<S19FormatException>(() => S19Image.Parse(
            [Record('3', 0x6000_0000, 4, 1, 2, 3), bad]));

        Assert.StartsWith("Line 2:", error.Message);
        Assert.Contains(reason, error.Message);
    }
}
