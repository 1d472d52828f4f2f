/*
 * Decodes an HSF file's mu-law bytes into 16-bit mono PCM and writes them out as a WAV file. Parse
 * reads the big-endian sector count and maps every byte after the four-byte header through a
 * 256-entry table built once at type load. It also records whether the sector count agrees with
 * the file length. ToWav then wraps the decoded samples in a 44-byte RIFF header written
 * little-endian.
 */
namespace Dalvidex.Core.Audio;

/// <summary>
/// The decoded form of an HSF sound file – the sibling of a <c>.cit</c> video,
/// holding a stripe's continuous audio track.
///
/// <list type="bullet">
/// <item><description>A big-endian uint32 at offset 0 reports the length in 512-
/// byte sectors.</description></item>
/// <item><description>One mu-law byte per sample from offset 4, giving
/// <c>size = 512 × sc</c>.</description></item>
/// </list>
///
/// This carries no media I/O: the caller hands the file's bytes to
/// <see cref="Parse"/>.
/// </summary>
public sealed class HsfSoundFile
{
    /// <summary>Sound sectors are 512 bytes.</summary>
    public const int SectorSize = 512;

    /// <summary>The rate every fixture is clocked at.</summary>
    public const int DefaultSampleRateHz = 8_000;

    private static readonly short[] MuLawTable = BuildMuLawTable();

    private HsfSoundFile(uint declaredSectorCount, short[] pcm16, int sampleRateHz)
    {
        DeclaredSectorCount = declaredSectorCount;
        Pcm16 = pcm16;
        SampleRateHz = sampleRateHz;
    }

    /// <summary>The sector count the four-byte header declares.</summary>
    public uint DeclaredSectorCount { get; }

    /// <summary>Samples in file order: every payload byte after the four-byte
    /// header.</summary>
    public IReadOnlyList<short> Pcm16 { get; }

    /// <summary>Always mono.</summary>
    public int Channels => 1;

    public int SampleRateHz { get; }

    /// <summary>True when the header's sector count agrees with the file
    /// size.</summary>
    public bool SizeMatchesHeader { get; private init; }

    /// <summary>Parses a whole <c>.hsf</c> file.</summary>
    public static HsfSoundFile Parse(System.ReadOnlySpan<byte> file, int sampleRateHz = DefaultSampleRateHz)
    {
        if (file.Length < 4)
        {
            throw new System.ArgumentException("A .hsf file must contain at least the four-byte header.", nameof(file));
        }

        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRateHz);

        // The header is assembled most significant byte first. It is recorded but does not limit
        // decoding, since every byte after it becomes a sample.
        var declared = (uint)((file[0] << 24) | (file[1] << 16) | (file[2] << 8) | file[3]);
        var sampleCount = file.Length - 4;
        var samples = new short[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            samples[i] = MuLawTable[file[i + 4]];
        }

        // The match counts the header bytes too: a declared count of 2 needs a 1024-byte file,
        // which decodes to 1020 samples. Any other length still decodes but reports false.
        return new HsfSoundFile(declared, samples, sampleRateHz)
        {
            SizeMatchesHeader = (long)declared * SectorSize == file.Length,
        };
    }

    /// <summary>The payload as a 16-bit PCM mono RIFF/WAVE file.</summary>
    public byte[] ToWav()
    {
        var dataSize = Pcm16.Count * sizeof(short);
        var wav = new byte[44 + dataSize];
        var span = System.MemoryExtensions.AsSpan(wav);

        WriteAscii(span, 0, "RIFF");
        // The RIFF size field is the total length minus its first eight bytes, hence 36 plus the
        // data size, which is two bytes per 16-bit sample.
        WriteUInt32(span, 4, (uint)(36 + dataSize));
        WriteAscii(span, 8, "WAVE");
        WriteAscii(span, 12, "fmt ");
        WriteUInt32(span, 16, 16);
        WriteUInt16(span, 20, 1);                         // PCM
        WriteUInt16(span, 22, 1);                         // mono
        WriteUInt32(span, 24, (uint)SampleRateHz);
        WriteUInt32(span, 28, (uint)(SampleRateHz * 2));  // byte rate
        WriteUInt16(span, 32, 2);                         // block align
        WriteUInt16(span, 34, 16);
        WriteAscii(span, 36, "data");
        WriteUInt32(span, 40, (uint)dataSize);
        // Samples are written little-endian, low byte first, as WAV requires. The cast to ushort
        // keeps the two's-complement bits of negative samples.
        for (var i = 0; i < Pcm16.Count; i++)
        {
            var sample = Pcm16[i];
            span[44 + i * 2] = (byte)(ushort)sample;
            span[45 + i * 2] = (byte)((ushort)sample >> 8);
        }

        return wav;
    }

    private static short[] BuildMuLawTable()
    {
        const int BIAS = 0x84;

        short[] table = new short[256];
        for (var i = 0; i < 256; i++)
        {
            // Worked values: byte 0xFF complements to 0, giving magnitude 132, and 132 minus the
            // bias is 0. Byte 0x00 complements to 0xFF, giving mantissa 15 and (15 << 3) + 132 =
            // 252. Shifted by exponent 7 that is 32256, and with the sign bit set the sample is
            // 132 - 32256 = -32124.
            int value = ~i & 0xFF;  // G.711 transmits the complemented code.
            int magnitude = ((value & 0x0F) << 3) + BIAS;
            magnitude <<= (value & 0x70) >> 4;
            table[i] = (short)((value & 0x80) != 0 ? BIAS - magnitude : magnitude - BIAS);
        }

        return table;
    }

    private static void WriteAscii(System.Span<byte> span, int offset, string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            span[offset + i] = (byte)text[i];
        }
    }

    private static void WriteUInt16(System.Span<byte> span, int offset, ushort value)
    {
        span[offset] = (byte)value;
        span[offset + 1] = (byte)(value >> 8);
    }

    private static void WriteUInt32(System.Span<byte> span, int offset, uint value)
    {
        span[offset] = (byte)value;
        span[offset + 1] = (byte)(value >> 8);
        span[offset + 2] = (byte)(value >> 16);
        span[offset + 3] = (byte)(value >> 24);
    }
}
