/*
 * Scans a master's ROM image for longs that point inside the image at a poll rotation: the poll
 * address bytes of consecutive terminals, each terminal in the high nibble and the master's 1 in
 * the low one, closed by a zero byte. A pointer followed by a long naming program RAM or battery
 * SRAM is a pool descriptor, and that long is its bank. Every pointer must name the same rotation.
 */
using System.Buffers.Binary;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Memory;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds the poll rotation a master's community pool is built from.
/// </summary>
/// <remarks>
/// A rotation names at least two seats from 2 upward, so 0x21 0x31 0x41 0x00 sweeps seats 2 to 4.
/// The pool descriptor pairs the rotation's address with the bank cell the pool is kept in.
/// </remarks>
public sealed class CommunitySeatMiner
{
    private const int MinimumSeats = 2;
    private const int FirstTerminal = 2;
    private const int LastTerminal = 15;

    public CommunitySeatMatch? Mine(ReadOnlySpan<byte> image, uint baseAddress)
    {
        CommunitySeatMatch? match = null;
        for (var offset = 0; offset + 4 <= image.Length; offset += 2)
        {
            var address = BinaryPrimitives.ReadUInt32BigEndian(image[offset..]);
            if (!TryReadRotation(image, baseAddress, address, out var first, out var last))
            {
                continue;
            }

            if (match is not null && match.RotationAddress != address)
            {
                return null;
            }

            // The rotation may also be loaded by code; any pointer to it that a bank cell follows
            // makes it a pool's.
            var namesABank = offset + 8 <= image.Length &&
                IsBankCell(BinaryPrimitives.ReadUInt32BigEndian(image[(offset + 4)..]));
            match = new CommunitySeatMatch(address, first, last, namesABank || match?.NamesABank == true);
        }

        return match;
    }

    private static bool TryReadRotation(ReadOnlySpan<byte> image, uint baseAddress, uint address, out int first, out int last)
    {
        first = last = 0;
        if (address < baseAddress || (long)address - baseAddress >= image.Length)
        {
            return false;
        }

        var offset = (int)(address - baseAddress);
        var seats = 0;
        for (; offset < image.Length; offset++)
        {
            var poll = image[offset];
            if (poll == 0)
            {
                return seats >= MinimumSeats;
            }

            var seat = poll >> 4;
            // The master's nibble, a terminal in range, and the next seat after the last one.
            if ((poll & 0x0F) != CommunityMaster.MasterAddressNibble || seat is < FirstTerminal or > LastTerminal ||
                (seats > 0 && seat != last + 1))
            {
                return false;
            }

            if (seats++ == 0)
            {
                first = seat;
            }

            last = seat;
        }

        return false;
    }

    /// <summary>Program RAM, 0x60100000 to 0x601FFFFF, or battery SRAM.</summary>
    private static bool IsBankCell(uint value) =>
        (value >= 0x6010_0000 && value < 0x6020_0000) ||
        (value >= PlutoBus.BatterySramBaseAddress && value < PlutoBus.BatterySramBaseAddress + PlutoBus.BatterySramSize);
}
