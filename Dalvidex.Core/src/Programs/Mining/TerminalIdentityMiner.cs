/*
 * Scans a firmware image for pushes of the terminal-id failure code. For each push it looks back
 * up to 128 bytes for a single address push that points at a valid selector list inside the image.
 * Mine walks the image, TryFindList searches the window before each raise, and TryReadSelectors
 * checks the list itself. A match comes back only when every raise that resolves a list names the
 * same list address.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Recognises the failure class named by the firmware's own terminal-id failure handler from
/// the image bytes. A device selector loaded from a list, out of the thirty-two profile-plug
/// outputs, raised without the identification plug's nibble is the only site the defect
/// enters, and it names the whole defect.
/// </summary>
public sealed class TerminalIdentityMiner
{
    /// <summary>
    /// Opcode words the scan matches at even offsets; each is followed by a big-endian 32-bit
    /// operand, so a candidate needs six bytes.
    /// </summary>
    private const ushort PushLongImmediate = 0x2F3C, PushEffectiveAddressLong = 0x4879;
    private const int LoadWindow = 128;
    private const int MaximumSelectors = 8;
    private const ushort Terminator = 0xFFFF;

    /// <summary>
    /// The failure class the image commits, when exactly one identification list is raised
    /// without the plug nibble; no such load, or raises disagreeing about the list, is
    /// no commit and yields nothing.
    /// </summary>
    public TerminalIdentityMatch? Mine(ReadOnlySpan<byte> image, uint baseAddress)
    {
        // If the plug-nibble byte sequence appears anywhere in the image, at any alignment, the
        // image commits no defect and no scan is made.
        if (image.IndexOf(Dalvidex.Core.Devices.PlutoFpga.TerminalIdPlugNibbles) >= 0)
        {
            return null;
        }

        TerminalIdentityMatch? match = null;
        for (var offset = 0; offset + 6 <= image.Length; offset += 2)
        {
            if (BinaryPrimitives.ReadUInt16BigEndian(image[offset..]) != PushLongImmediate ||
                BinaryPrimitives.ReadUInt32BigEndian(image[(offset + 2)..]) != TerminalIdentityMatch.BadTerminalIdCode ||
                !TryFindList(image, baseAddress, offset, out var listAddress, out var selectors))
            {
                continue;
            }

            var candidate = new TerminalIdentityMatch(
                listAddress,
                selectors,
                checked(baseAddress + (uint)offset));
            // If two raises resolve different lists, the whole scan yields null, even after a
            // match was found; repeats of the same list keep the first candidate.
            if (match is not null && match.ListAddress != candidate.ListAddress)
            {
                return null;
            }

            match ??= candidate;
        }

        return match;
    }

    /// <summary>
    /// The device-selector list raised before the failure code, the one load in the window
    /// standing on a sane 0xFFFF-terminated list of up to eight selectors.
    /// </summary>
    internal static bool TryFindList(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        int raiseOffset,
        out uint listAddress,
        out ushort[] selectors)
    {
        listAddress = 0;
        selectors = [];
        var start = Math.Max(0, raiseOffset - LoadWindow);
        // Start is even, so the walk stays on word alignment, and offset + 6 <= raiseOffset keeps
        // a load's operand clear of the raise; for a raise at 0x200 the loads tried run from 0x180
        // to 0x1FA.
        for (var offset = start + (raiseOffset - start) % 2; offset + 6 <= raiseOffset; offset += 2)
        {
            if (BinaryPrimitives.ReadUInt16BigEndian(image[offset..]) != PushEffectiveAddressLong)
            {
                continue;
            }

            var candidate = BinaryPrimitives.ReadUInt32BigEndian(image[(offset + 2)..]);
            if (!TryReadSelectors(image, baseAddress, candidate, out var found))
            {
                continue;
            }

            // A second load that also resolves a valid list makes the choice ambiguous, so the
            // search fails rather than pick one.
            if (selectors.Length != 0)
            {
                selectors = [];
                return false;
            }

            listAddress = candidate;
            selectors = found;
        }

        return selectors.Length != 0;
    }

    private static bool TryReadSelectors(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        uint listAddress,
        out ushort[] selectors)
    {
        selectors = [];
        if (listAddress < baseAddress)
        {
            return false;
        }

        var offset = (long)listAddress - baseAddress;
        var found = new List<ushort>();
        // At most nine words are read: eight selectors and the terminator; a ninth selector ends
        // the loop and fails. Words 0x0020, 0x0021, 0xFFFF give [32, 33], and a list starting with
        // 0xFFFF fails as empty.
        while (found.Count <= MaximumSelectors)
        {
            if (offset + 2 > image.Length)
            {
                return false;
            }

            var selector = BinaryPrimitives.ReadUInt16BigEndian(image[(int)offset..]);
            if (selector == Terminator)
            {
                selectors = [.. found];
                return found.Count > 0;
            }

            // Every word before the terminator must be 32 through 63, or the whole list is
            // rejected.
            if (selector is < TerminalIdentityMatch.FirstDeviceSelector or > TerminalIdentityMatch.LastDeviceSelector)
            {
                return false;
            }

            found.Add(selector);
            offset += 2;
        }

        return false;
    }
}
