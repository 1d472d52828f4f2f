/*
 * Scans a big-endian code image in two-byte steps for a six-byte long-immediate push of a chosen
 * 32-bit code followed directly by a subroutine-call opcode, and returns the absolute address of
 * each call. Word and Long read big-endian values and give zero for reads that would pass the
 * image end.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds known alarm-raise sites: a push of the alarm code immediately followed by a subroutine call.
/// </summary>
public sealed class AlarmRaiseSiteMiner
{
    private const ushort PushLongImmediate = 0x2F3C;
    private const ushort JumpToSubroutineLong = 0x4EB9;

    /// <summary>Invalid combined stake/prize setup code.</summary>
    public const uint InvalidCategoryStakeOrPrize = 0x8FFF5C49;

    /// <summary>Invalid prize-total code.</summary>
    public const uint InvalidPrizeTotal = 0x8FF05D44;

    /// <summary>Returns the address of the JSR opcode following each push of the requested code.</summary>
    public IReadOnlyList<uint> Mine(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        uint code)
    {
        var sites = new List<uint>();
        // A site is checked only when 12 bytes remain from offset: the push, the call opcode and
        // its four-byte target.
        for (var offset = 0;
             offset + 12 <= image.Length;
             offset += 2)
        {
            if (Word(image, offset) == PushLongImmediate &&
                Long(image, offset + 2) == code &&
                Word(image, offset + 6) == JumpToSubroutineLong)
            {
                // For example, base 0x1000 and offset 0x10 give 0x1016, the call opcode's address.
                sites.Add(baseAddress + (uint)offset + 6);
            }
        }

        return sites;
    }

    private static ushort Word(ReadOnlySpan<byte> image, int offset) =>
        offset >= 0 && offset + 2 <= image.Length
            ? BinaryPrimitives.ReadUInt16BigEndian(image[offset..])
            : (ushort)0;

    private static uint Long(ReadOnlySpan<byte> image, int offset) =>
        offset >= 0 && offset + 4 <= image.Length
            ? BinaryPrimitives.ReadUInt32BigEndian(image[offset..])
            : 0U;
}
