using System.Buffers.Binary;
using System.Text;
using Dalvidex.Core.Memory;

namespace Dalvidex.Tests.Core;

/// <summary>Hand-laid big-endian ROM bytes mapped at 0x60000000, as the miners read them.</summary>
internal sealed class MiningRom(int length)
{
    public const uint Base = 0x6000_0000;

    public byte[] Bytes { get; } = new byte[length];

    public static uint At(int offset) => Base + (uint)offset;

    /// <summary>Writes each value as a word, or as a long when it does not fit in one.</summary>
    public MiningRom Put(int offset, params uint[] values)
    {
        foreach (var value in values)
        {
            if (value > 0xFFFF)
            {
                BinaryPrimitives.WriteUInt32BigEndian(Bytes.AsSpan(offset), value);
                offset += 4;
            }
            else
            {
                BinaryPrimitives.WriteUInt16BigEndian(Bytes.AsSpan(offset), (ushort)value);
                offset += 2;
            }
        }

        return this;
    }

    public MiningRom Long(int offset, params uint[] values)
    {
        foreach (var value in values)
        {
            BinaryPrimitives.WriteUInt32BigEndian(Bytes.AsSpan(offset), value);
            offset += 4;
        }

        return this;
    }

    public MiningRom Raw(int offset, params byte[] values)
    {
        values.CopyTo(Bytes, offset);
        return this;
    }

    public MiningRom Text(int offset, string text) => Raw(offset, [.. Encoding.ASCII.GetBytes(text), 0]);

    /// <summary>The bytes as S3 records of sixteen bytes and an S7 entry, as a program file holds them.</summary>
    public IEnumerable<string> S19Lines()
    {
        for (var offset = 0; offset < Bytes.Length; offset += 16)
        {
            yield return S19ImageTests.Record('3', At(offset), 4, Bytes[offset..Math.Min(offset + 16, Bytes.Length)]);
        }

        yield return S19ImageTests.Record('7', Base, 4);
    }

    public S19Image ToS19() => S19Image.Parse(S19Lines());
}
