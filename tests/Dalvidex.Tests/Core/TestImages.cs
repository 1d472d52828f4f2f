using System.Buffers.Binary;
using Dalvidex.Core.Memory;

namespace Dalvidex.Tests.Core;

/// <summary>
/// A hand-assembled Coldfire program in DRAM at 0x60000000, saved as <c>Standard/dram.s19</c> on a
/// CompactFlash folder of its own. The reset vectors put the stack at the top of internal SRAM and
/// start at <see cref="Entry"/>.
/// </summary>
internal sealed class TestImages
{
    public const uint Base = 0x6000_0000;
    public const uint Entry = 0x6000_0400;
    public const uint StackTop = 0x5000_2000;

    /// <summary>Cycles <see cref="Board"/> needs to reach its idle loop, with room to spare.</summary>
    public const long BoardSetupCycles = 10_000;

    private readonly byte[] _bytes;

    public TestImages(int length = 0x800)
    {
        _bytes = new byte[length];
        BinaryPrimitives.WriteUInt32BigEndian(_bytes, StackTop);
        BinaryPrimitives.WriteUInt32BigEndian(_bytes.AsSpan(4), Entry);
    }

    /// <summary>
    /// Lights lamp column 31 of matrix row 3, energises reel 0 (which then never steps, so it never
    /// homes), sends three ccTalk frames on UART1 (the coin acceptor's inhibits 0xFFFF and master
    /// inhibit 1, the note acceptor's master inhibit 1) and idles.
    /// </summary>
    public static TestImages Board() => new TestImages()
        .Code(Entry,
            0x203C, 0x8000, 0x0000, // move.l #$80000000,d0
            0x41F9, 0x2000, 0x0D80, // lea $20000D80,a0 (lamp latch 0)
            0x2080,                 // move.l d0,(a0)
            0x7203,                 // moveq #3,d1
            0x13C1, 0x2000, 0x0101, // move.b d1,$20000101 (row select)
            0x7005,                 // moveq #5,d0
            0x13C0, 0x2000, 0x2C00, // move.b d0,$20002C00 (reel 0 phase 0101)
            0x41F9, 0xF000, 0x0140, // lea $F0000140,a0 (UART1)
            0x1140, 0x0008,         // move.b d0,8(a0): enable transmitter and receiver
            0x43F9, 0x6000, 0x0600, // lea $60000600,a1
            0x7412,                 // moveq #18,d2
            0x1228, 0x0004,         // loop: move.b 4(a0),d1
            0x0801, 0x0000,         // btst #0,d1 (TxRDY)
            0x67F6,                 // beq.s loop
            0x1159, 0x000C,         // move.b (a1)+,12(a0)
            0x5382,                 // subq.l #1,d2
            0x6AEE,                 // bpl.s loop
            0x60FE)                 // bra.s *
        .Data(0x6000_0600,
            2, 2, 1, 231, 0xFF, 0xFF, 22,
            2, 1, 1, 228, 1, 23,
            40, 1, 1, 228, 1, 241);

    public TestImages Code(uint address, params ushort[] words)
    {
        for (var index = 0; index < words.Length; index++)
            BinaryPrimitives.WriteUInt16BigEndian(_bytes.AsSpan(Offset(address) + index * 2), words[index]);
        return this;
    }

    public TestImages Data(uint address, params byte[] bytes)
    {
        bytes.CopyTo(_bytes, Offset(address));
        return this;
    }

    /// <summary>
    /// Writes the program as S3 records (all-zero lines but the last are left out; the loader fills
    /// the gaps) and an S7 entry record on a new card folder inside <paramref name="folder"/>, which
    /// the test deletes, and loads it back.
    /// </summary>
    public (S19Image Image, string CompactFlashRoot) Save(string folder)
    {
        var root = Directory.CreateDirectory(Path.Combine(folder, "card-" + Guid.NewGuid().ToString("N"))).FullName;
        var program = Directory.CreateDirectory(Path.Combine(root, "Standard")).FullName;
        var lines = new List<string>();
        for (var offset = 0; offset < _bytes.Length; offset += 16)
        {
            var line = _bytes.AsSpan(offset, Math.Min(16, _bytes.Length - offset));
            if (line.IndexOfAnyExcept((byte)0) >= 0 || offset + 16 >= _bytes.Length)
                lines.Add(S19ImageTests.Record('3', Base + (uint)offset, 4, line.ToArray()));
        }

        lines.Add(S19ImageTests.Record('7', Entry, 4));
        var path = Path.Combine(program, "dram.s19");
        File.WriteAllLines(path, lines);
        return (S19Image.Load(path), root);
    }

    private int Offset(uint address) => checked((int)(address - Base));
}
