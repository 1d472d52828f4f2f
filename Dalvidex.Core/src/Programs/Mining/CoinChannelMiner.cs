/*
 * Scans a ROM image for address-register loads whose operand points inside the image at a
 * coin-value table: sixteen big-endian words, one per ccTalk credit code, each a coin's value in
 * pence or zero. Mine walks the loads, TryReadTable checks the table, and a match comes back only
 * when every load that resolves a table names the same table.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds the coin value the image credits for each of the coin acceptor's sixteen channels.
/// </summary>
/// <remarks>
/// The table is located through the code that indexes it, a <c>lea abs.l,An</c>, rather than by
/// any machine address. Every word must be a coin of the realm in pence or zero, and at least two
/// different coins must be credited, so zero-filled or code bytes are never taken for a table.
/// </remarks>
public sealed class CoinChannelMiner
{
    /// <summary>One word per ccTalk credit code, 1 to 16.</summary>
    private const int Channels = 16;

    /// <summary>The opcode of <c>lea abs.l,A0</c>; bits 9 to 11 name the address register.</summary>
    private const ushort LoadEffectiveAddressLong = 0x41F9;
    private const ushort AddressRegisterMask = 0x0E00;
    private const int MinimumCoins = 2;

    private static readonly HashSet<int> CoinPence = [0, 1, 2, 5, 10, 20, 50, 100, 200];

    /// <summary>
    /// The image's coin table, or null when no load names one or loads name different tables.
    /// </summary>
    public CoinChannelMatch? Mine(ReadOnlySpan<byte> image, uint baseAddress) =>
        LoadedTable(image, baseAddress,
            static (image, baseAddress, address) => TryReadTable(image, baseAddress, address, out var pence) ? pence : null)
            is { } table ? new CoinChannelMatch(table.Address, table.Values) : null;

    /// <summary>
    /// The one table the image's <c>lea abs.l,An</c> loads name, as <paramref name="read"/> reads it
    /// (null where the bytes at an address are no table); null when no load names one or loads name
    /// different tables. Loads of one table repeat freely.
    /// </summary>
    internal static (uint Address, int[] Values)? LoadedTable(
        ReadOnlySpan<byte> image, uint baseAddress, Func<ReadOnlySpan<byte>, uint, uint, int[]?> read)
    {
        (uint Address, int[] Values)? match = null;
        for (var offset = 0; offset + 6 <= image.Length; offset += 2)
        {
            if ((BinaryPrimitives.ReadUInt16BigEndian(image[offset..]) & ~AddressRegisterMask) != LoadEffectiveAddressLong)
            {
                continue;
            }

            var address = BinaryPrimitives.ReadUInt32BigEndian(image[(offset + 2)..]);
            if (read(image, baseAddress, address) is not { } values)
            {
                continue;
            }

            if (match is not null && match.Value.Address != address)
            {
                return null;
            }

            match ??= (address, values);
        }

        return match;
    }

    private static bool TryReadTable(ReadOnlySpan<byte> image, uint baseAddress, uint address, out int[] pence)
    {
        pence = [];
        // Long arithmetic keeps a table near the top of the address space from wrapping. With base
        // 0x60000000 and table 0x60000100, the sixteen words are read from image offset 0x100.
        var offset = (long)address - baseAddress;
        if (address < baseAddress || offset + Channels * 2 > image.Length)
        {
            return false;
        }

        var values = new int[Channels];
        for (var channel = 0; channel < Channels; channel++)
        {
            values[channel] = BinaryPrimitives.ReadUInt16BigEndian(image[(int)(offset + channel * 2)..]);
            if (!CoinPence.Contains(values[channel]))
            {
                return false;
            }
        }

        if (values.Where(value => value != 0).Distinct().Count() < MinimumCoins)
        {
            return false;
        }

        pence = values;
        return true;
    }
}
