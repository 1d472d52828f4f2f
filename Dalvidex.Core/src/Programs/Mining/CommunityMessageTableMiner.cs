/*
 * Scans a ROM or DRAM image for address-register loads whose operand points inside the image at
 * a community message table: one byte per message id from 0, each a whole frame's length, closed
 * by a zero byte. Find walks the loads with the coin-channel miner's LoadedTable, TryReadTable
 * checks the table, and a match comes back only when every load that resolves a table names the
 * same one.
 */
using Dalvidex.Core.Devices;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds the reply length of each community message id in the image's own table.
/// </summary>
/// <remarks>
/// A table covers at least the ids the master knows (0 to <see cref="CommunityMaster.HighestMessageId" />)
/// and at most 64; every length holds a frame's overhead and stays under 32 bytes, so code and
/// text bytes are not taken for one.
/// </remarks>
public static class CommunityMessageTableMiner
{
    private const int MinimumMessages = CommunityMaster.HighestMessageId + 1;
    private const int MaximumMessages = 64;
    private const int MaximumFrameLength = 31;

    public static CommunityMessageTableMatch? Find(ReadOnlySpan<byte> image, uint baseAddress) =>
        CoinChannelMiner.LoadedTable(image, baseAddress,
            static (image, baseAddress, address) => TryReadTable(image, baseAddress, address, out var lengths) ? lengths : null)
            is { } table ? new CommunityMessageTableMatch(table.Address, table.Values) : null;

    private static bool TryReadTable(ReadOnlySpan<byte> image, uint baseAddress, uint address, out int[] lengths)
    {
        lengths = [];
        if (address < baseAddress)
        {
            return false;
        }

        var offset = (long)address - baseAddress;
        var found = new List<int>();
        // Lengths 5, 6, 4 ... closed by 0 give ids 0, 1, 2 ...; running off the image, a length out
        // of range or more than 64 ids without the zero rejects the table.
        while (offset < image.Length && found.Count <= MaximumMessages)
        {
            var length = image[(int)offset];
            if (length == 0)
            {
                lengths = [.. found];
                return found.Count >= MinimumMessages;
            }

            if (length is < CommunityMaster.FrameOverheadBytes or > MaximumFrameLength)
            {
                return false;
            }

            found.Add(length);
            offset++;
        }

        return false;
    }
}
