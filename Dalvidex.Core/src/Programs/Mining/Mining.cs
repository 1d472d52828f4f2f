/*
 * Carries three money words (stake, credit and bank) from a reference image into a target image by
 * matching the bytes around them. Each word is looked for at every even offset in the reference as
 * a big-endian value. At each hit, up to 24 bytes of context on each side are taken, and any
 * 4-byte value that looks like an address is masked out. That context must match exactly one even
 * offset in the target, and the target's 4 bytes at the word's position give the carried address.
 * A word is accepted only when at least two sites agree. The three addresses together are then
 * accepted only if they lie in program RAM, fit within one 0x1000 block and are all distinct;
 * otherwise Mine returns null.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Programs.Mining;

public sealed record MoneyWordCrossReferenceMatch
{
    public required uint StakeAddress { get; init; }

    public required uint CreditAddress { get; init; }

    public required uint BankAddress { get; init; }

    /// <summary>
    /// Number of reference sites whose unique target match yielded StakeAddress; Mine only builds
    /// this record when the count is at least two.
    /// </summary>
    public required int StakeSites { get; init; }

    public required int CreditSites { get; init; }

    public required int BankSites { get; init; }

    /// <summary>
    /// Copied from Mine's argument, which throws on null, empty or whitespace.
    /// </summary>
    public required string ReferenceSha256 { get; init; }

    // An address group is only as survivable as its weakest member.
    public int WeakestSiteCount => Math.Min(StakeSites, Math.Min(CreditSites, BankSites));
}

public sealed record MinedTableCandidate
{
    public required MinedTableKind Kind { get; init; }

    public required uint StartAddress { get; init; }

    public required uint EndAddressExclusive { get; init; }

    public required IReadOnlyList<MinedTableEntry> Entries { get; init; }

    public required int Rank { get; init; }

    public required int Score { get; init; }

    public required TableSplitConfidence SplitConfidence { get; init; }

    /// <summary>
    /// Defaults to RomTable when an initializer leaves it unset.
    /// </summary>
    public FactSource Source { get; init; } = FactSource.RomTable;
}

public sealed record MinedTableEntry
{
    public required ushort Selector { get; init; }

    public required uint NamePointer { get; init; }

    public required string Name { get; init; }
}

public sealed record MinedReelSymbolIdentity(
    uint Mask,
    string RomName,
    string Name,
    string Kind,
    uint EvidenceAddress);

public sealed class MoneyWordCrossReference
{
    /// <summary>
    /// The window is at most 24 + 4 + 24 = 52 bytes, and shorter where a hit sits near either end
    /// of the reference.
    /// </summary>
    private const int ContextBefore = 24;
    private const int ContextAfter = 24;
    private const int MinimumSites = 2;

    /// <summary>
    /// The test is strictly greater, so addresses 0x60100000 and 0x60101000 still form one block.
    /// </summary>
    private const uint MoneyBlockSpan = 0x1000;

    private const uint BatteryBaseAddress = 0x1000_0000;
    private const uint BatterySpan = 0x00010000;

    public MoneyWordCrossReferenceMatch? Mine(
        ReadOnlySpan<byte> reference,
        string referenceSha256,
        uint stake,
        uint credit,
        uint bank,
        ReadOnlySpan<byte> target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(referenceSha256);

        // Short-circuits, so a stake word that cannot be carried skips the credit and bank
        // searches.
        if (!TryCarry(reference, stake, target, out var stakeAddress, out var stakeSites) ||
            !TryCarry(reference, credit, target, out var creditAddress, out var creditSites) ||
            !TryCarry(reference, bank, target, out var bankAddress, out var bankSites))
        {
            return null;
        }

        if (!InProgramRam(stakeAddress) || !InProgramRam(creditAddress) || !InProgramRam(bankAddress))
        {
            return null;
        }

        var low = Math.Min(stakeAddress, Math.Min(creditAddress, bankAddress));
        var high = Math.Max(stakeAddress, Math.Max(creditAddress, bankAddress));
        if (high - low > MoneyBlockSpan)
        {
            return null;
        }

        // Distinct sites can still converge on one target address, so each word must land on its
        // own address.
        if (stakeAddress == creditAddress || creditAddress == bankAddress || stakeAddress == bankAddress)
        {
            return null;
        }

        return new MoneyWordCrossReferenceMatch
        {
            StakeAddress = stakeAddress,
            CreditAddress = creditAddress,
            BankAddress = bankAddress,
            StakeSites = stakeSites,
            CreditSites = creditSites,
            BankSites = bankSites,
            ReferenceSha256 = referenceSha256
        };
    }

    private static bool TryCarry(
        ReadOnlySpan<byte> reference,
        uint word,
        ReadOnlySpan<byte> target,
        out uint address,
        out int sites)
    {
        // Outputs start at zero so that every false return leaves them defined.
        address = 0;
        sites = 0;

        // Big-endian, so the word 0x60100010 is searched as the bytes 60 10 00 10.
        Span<byte> needle = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(needle, word);

        // The delta window, with address-shaped bytes masked.
        Span<bool> mask = stackalloc bool[ContextBefore + 4 + ContextAfter];

        // Only even offsets are tried, so a word at an odd offset is never seen.
        for (var offset = 0; offset + 4 <= reference.Length; offset += 2)
        {
            if (!reference.Slice(offset, 4).SequenceEqual(needle))
            {
                continue;
            }

            var start = Math.Max(0, offset - ContextBefore);
            var end = Math.Min(reference.Length, offset + 4 + ContextAfter);
            var window = reference[start..end];
            // Offset of the word inside the window: a hit at offset 10 gives start 0 and delta 10,
            // while a hit at 100 gives start 76 and delta 24.
            var delta = offset - start;
            var sharedMask = mask[..window.Length];
            BuildMask(window, sharedMask);

            // A site whose context is missing or ambiguous in the target is skipped rather than
            // counted or failed.
            if (!UniqueMatch(target, window, sharedMask, out var targetWindowOffset))
            {
                continue;
            }

            // The word's own bytes are usually masked as address-shaped, so they may differ here
            // from the reference word.
            var found = BinaryPrimitives.ReadUInt32BigEndian(target.Slice(targetWindowOffset + delta, 4));

            // The first good site fixes the address, and any later site that disagrees fails the
            // whole word at once.
            if (sites == 0)
            {
                address = found;
            }
            else if (found != address)
            {
                sites = 0;
                return false;
            }

            sites++;
        }

        return sites >= MinimumSites;
    }

    private static void BuildMask(ReadOnlySpan<byte> window, Span<bool> mask)
    {
        // Cleared because the buffer still holds the previous site's mask.
        mask.Clear();
        var index = 0;

        while (index + 4 <= window.Length)
        {
            if (LooksLikeAnAddress(BinaryPrimitives.ReadUInt32BigEndian(window.Slice(index, 4))))
            {
                // A masked value is skipped whole, so no 4-byte read starts inside it; otherwise
                // the scan moves on by 2.
                mask.Slice(index, 4).Fill(true);
                index += 4;
                continue;
            }

            index += 2;
        }
    }

    /// <summary>
    /// Accepts 0x60000000 through 0x601FFFFF and 0x10000000 through 0x1000FFFF.
    /// </summary>
    private static bool LooksLikeAnAddress(uint value) =>
        (value >= 0x60000000 && value < 0x60200000) ||
        (value >= BatteryBaseAddress && value < BatteryBaseAddress + BatterySpan);

    private static bool UniqueMatch(
        ReadOnlySpan<byte> target,
        ReadOnlySpan<byte> window,
        ReadOnlySpan<bool> mask,
        out int offset)
    {
        offset = -1;
        var anchor = -1;

        // Anchor on real context rather than mask bytes: an anchor that lands on
        // an embedded pointer asks for another floor's address and matches no
        // target at all, which would cost the group its addresses for nothing.
        for (var index = 0; index + 4 <= window.Length; index += 2)
        {
            // The anchor is the first even 4-byte group with no masked byte; if there is none, the
            // window cannot be located.
            if (!mask[index] && !mask[index + 1] && !mask[index + 2] && !mask[index + 3])
            {
                anchor = index;
                break;
            }
        }

        if (anchor < 0)
        {
            return false;
        }

        var anchorBytes = window.Slice(anchor, 4);
        var start = 0;
        var matches = 0;

        while (start + 4 <= target.Length)
        {
            var found = target.Slice(start).IndexOf(anchorBytes);
            if (found < 0)
            {
                break;
            }

            var position = start + found;
            // Restarts one byte past the hit so that overlapping anchor occurrences are still
            // seen.
            start = position + 1;

            var candidate = position - anchor;
            // Candidates must be even, as reference hits are, and must hold the whole window
            // inside the target.
            if (candidate < 0 || (candidate & 1) != 0 || candidate + window.Length > target.Length)
            {
                continue;
            }

            if (Matches(target.Slice(candidate, window.Length), window, mask))
            {
                matches++;
                // A second full match makes the context ambiguous, so the search stops early.
                if (matches > 1)
                {
                    return false;
                }

                offset = candidate;
            }
        }

        return matches == 1;
    }

    private static bool Matches(ReadOnlySpan<byte> candidate, ReadOnlySpan<byte> window, ReadOnlySpan<bool> mask)
    {
        for (var index = 0; index < window.Length; index++)
        {
            // Masked bytes match anything.
            if (!mask[index] && candidate[index] != window[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Covers only the upper half, 0x60100000 through 0x601FFFFF, of the first range
    /// LooksLikeAnAddress accepts.
    /// </summary>
    private static bool InProgramRam(uint address) =>
        address >= 0x60100000 && address < 0x60200000;
}

public sealed record MoneyWordMatch
{
    public required uint SignatureAddress { get; init; }

    public required uint StakeAddress { get; init; }

    public required uint CreditAddress { get; init; }

    public required uint BankAddress { get; init; }

    public required bool UsedA1Fallback { get; init; }
}

public enum CabinetStrapCoding
{
    Normalised,
    SetIfEqual,
    HardCoded
}

public enum CommunityPort
{
    None,
    Uart1,
    Uart2,
    FpgaPort
}

public enum MinedTableKind
{
    Lamp,
    Switch
}

public enum TableSplitConfidence
{
    Low,
    Medium,
    High
}
