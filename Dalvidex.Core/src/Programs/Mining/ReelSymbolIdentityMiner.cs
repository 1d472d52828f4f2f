/*
 * Finds reel symbol names by scanning a big-endian image for runs of records that pair a reel mask
 * with a label, then turns each mask's labels into one canonical name and a kind. Mine collects
 * direct records first, from inline 14-byte records and from 8-byte mask-plus-pointer records.
 * Only when that set matches a party-themed strip does it look for index-ordered label tables
 * paired with zero-led mask arrays. Masks are grouped into components of reels that share masks,
 * and each component's names decide how ambiguous labels such as JACKPOT resolve. A mask is
 * reported only when all its labels agree on one canonical name.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Programs.Mining;

internal static class ReelSymbolIdentityMiner
{
    private const int InlineNameBytes = 10;
    /// <summary>
    /// An inline record is a 4-byte mask followed by a 10-byte NUL-ended name field.
    /// </summary>
    private const int InlineRecordBytes = InlineNameBytes + 4;
    /// <summary>
    /// A pointer record is a 4-byte mask followed by a 4-byte address of a NUL-ended string.
    /// </summary>
    private const int PointerRecordBytes = 8;

    internal static IReadOnlyDictionary<uint, MinedReelSymbolIdentity> Mine(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        IReadOnlyList<MinedReelStrip> reels)
    {
        // Only codes that occur on some reel count as masks, which keeps random words in the image
        // from matching.
        var reelMasks = reels.SelectMany(reel => reel.RawMasks).ToHashSet();
        var directNames = FindDirectNames(image, baseAddress, reelMasks);
        int directlyNamedMasks = directNames.Select(item => item.Mask).Distinct().Count();
        // Indexed tables are tried only if at least three masks but not every mask already have a
        // name, and the names include a hat, a present and a champagne token.
        if (directlyNamedMasks >= 3 && directlyNamedMasks < reelMasks.Count && ShouldTryIndexedNames(directNames))
        {
            AddIndexedNames(image, baseAddress, reelMasks, directNames);
        }

        var rawNames = directNames
            .GroupBy(item => item.Mask)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        var componentsByMask = MaskComponents(reels);
        var result = new Dictionary<uint, MinedReelSymbolIdentity>();
        // Masks whose labels resolve to two or more canonical names are left out of the result
        // altogether.
        foreach (var (mask, _) in rawNames)
        {
            // The component includes the mask itself, so its own labels also take part in the coin
            // strip test in CanonicalName.
            var componentNames = componentsByMask[mask]
                .Where(rawNames.ContainsKey)
                .SelectMany(item => rawNames[item])
                .ToArray();
            var candidates = rawNames[mask]
                .Select(name => CanonicalName(name, componentNames))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (candidates.Length == 1)
            {
                // Direct records come before any indexed additions in the list, so the reported
                // raw name and address are those of the first one found.
                var raw = directNames.First(item => item.Mask == mask);
                result.Add(mask, new MinedReelSymbolIdentity(
                    mask,
                    raw.Name,
                    candidates[0],
                    SymbolKind(candidates[0], raw.Name),
                    raw.Address));
            }
        }

        return result;
    }

    private static List<RawSymbolName> FindDirectNames(ReadOnlySpan<byte> image, uint baseAddress, IReadOnlySet<uint> reelMasks)
    {
        var result = new List<RawSymbolName>();

        // Steps by 2 because records are taken to start on even offsets.
        for (int offset = 0; offset + InlineRecordBytes <= image.Length; offset += 2)
        {
            if (!reelMasks.Contains(Long(image, offset)) || !TryInlineName(image, offset + 4, out string firstName))
            {
                continue;
            }

            var records = new List<RawSymbolName>();
            var recordMasks = new HashSet<uint>();
            int record = offset;
            while (record + InlineRecordBytes <= image.Length)
            {
                uint mask = Long(image, record);
                // A run ends at the first mask that is off the reels, repeats within the run, or
                // has no valid name.
                if (!reelMasks.Contains(mask) ||
                    !recordMasks.Add(mask) ||
                    !TryInlineName(image, record + 4, out string name))
                {
                    break;
                }

                records.Add(new RawSymbolName(mask, name, baseAddress + (uint)record));
                record += InlineRecordBytes;
            }

            // Requires at least two records and a closing record with mask 0 named UNDEFINED, or
            // the run is thrown away.
            if (records.Count >= 2 && IsInlineTerminator(image, record))
            {
                result.AddRange(records);
                // The loop's own +2 then resumes the scan at the first byte after the terminator
                // record.
                offset = record + InlineRecordBytes - 2;
            }
        }

        for (int offset = 0; offset + PointerRecordBytes <= image.Length; offset += 2)
        {
            if (!reelMasks.Contains(Long(image, offset)) || !TryPointerName(image, baseAddress, offset + 4, out string firstName))
            {
                continue;
            }

            var records = new List<RawSymbolName>();
            var recordMasks = new HashSet<uint>();
            int record = offset;
            while (record + PointerRecordBytes <= image.Length)
            {
                uint mask = Long(image, record);
                if (!reelMasks.Contains(mask) ||
                    !recordMasks.Add(mask) ||
                    !TryPointerName(image, baseAddress, record + 4, out string name))
                {
                    break;
                }

                records.Add(new RawSymbolName(mask, name, baseAddress + (uint)record));
                record += PointerRecordBytes;
            }

            // Same rules as the inline pass, except that the terminator may be named UD or
            // UNDEFINED.
            if (records.Count >= 2 && IsPointerTerminator(image, baseAddress, record))
            {
                result.AddRange(records);
                offset = record + PointerRecordBytes - 2;
            }
        }

        return result;
    }

    private static void AddIndexedNames(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        IReadOnlySet<uint> reelMasks,
        ICollection<RawSymbolName> direct)
    {
        // Only the first name per mask is kept, and it is the one compared against the table
        // labels.
        var knownByMask = direct.GroupBy(item => item.Mask).ToDictionary(group => group.Key, group => group.First().Name);
        string[] contextNames = direct.Select(item => item.Name).ToArray();
        // contextNames and knownNames come from the direct set as it was on entry and do not grow
        // as additions arrive.
        var knownNames = knownByMask.Values
            .Select(name => CanonicalName(name, contextNames))
            .ToHashSet(StringComparer.Ordinal);
        var labels = FindIndexedNameTables(image, baseAddress);
        foreach (var table in labels)
        {
            // A label table must share at least three canonical names with the known names before
            // any mask arrays are tried against it.
            if (table.Count(label => knownNames.Contains(CanonicalName(label.Name, contextNames))) < 3)
            {
                continue;
            }

            int count = table.Count;
            // A candidate mask array is a zero long followed by count masks, where table index i
            // maps to the long at offset + (i + 1) * 4.
            for (int offset = 0; offset + (count + 1) * 4 <= image.Length; offset += 2)
            {
                if (Long(image, offset) != 0)
                {
                    continue;
                }

                var masks = new Dictionary<int, uint>();
                var seen = new HashSet<uint>();
                bool valid = true;
                for (int index = 0; index < count; index++)
                {
                    uint mask = Long(image, offset + (index + 1) * 4);
                    // Every slot must hold a distinct reel mask, otherwise this offset is skipped.
                    if (!reelMasks.Contains(mask) || !seen.Add(mask))
                    {
                        valid = false;
                        break;
                    }

                    masks[index] = mask;
                }

                if (!valid)
                {
                    continue;
                }

                int consistent = 0;
                int conflicts = 0;
                var additions = new List<RawSymbolName>();
                foreach (var label in table)
                {
                    uint mask = masks[label.Index];
                    if (knownByMask.TryGetValue(mask, out string? knownName))
                    {
                        if (CanonicalName(knownName, contextNames) == CanonicalName(label.Name, contextNames)) consistent++;
                        else conflicts++;
                    }
                    else
                    {
                        additions.Add(new RawSymbolName(mask, label.Name, label.Address));
                    }
                }

                // The table and array must agree on at least three known masks and disagree on
                // none. Then each mask that has no name yet takes its label, and the label's
                // address is its table entry, not the mask array.
                if (consistent >= 3 && conflicts == 0 && additions.Count > 0)
                {
                    foreach (var addition in additions)
                    {
                        direct.Add(addition);
                        // Later tables and offsets see these additions as known, so they can cause
                        // conflicts there.
                        knownByMask[addition.Mask] = addition.Name;
                    }
                }
            }
        }
    }

    private static bool ShouldTryIndexedNames(IEnumerable<RawSymbolName> direct)
    {
        var tokens = direct.Select(item => NameToken(item.Name)).ToHashSet(StringComparer.Ordinal);
        // All three groups must appear: HAT, one present token and one champagne token.
        return tokens.Contains("HAT")
            && tokens.Overlaps(["PRE", "PRS", "PRESENT", "BOX"])
            && tokens.Overlaps(["CPG", "CHAM", "CHAMPAGNE"]);
    }

    private static IReadOnlyList<IReadOnlyList<IndexedName>> FindIndexedNameTables(ReadOnlySpan<byte> image, uint baseAddress)
    {
        var tables = new List<IReadOnlyList<IndexedName>>();
        // Each entry is 6 bytes: an index byte, a zero byte and a big-endian pointer to a name.
        for (int offset = 0; offset + 6 <= image.Length; offset += 2)
        {
            var names = new List<IndexedName>();
            var indexes = new HashSet<int>();
            int record = offset;
            while (record + 6 <= image.Length)
            {
                byte index = image[record];
                // Indexes must be below 16 and unique within the run.
                if (image[record + 1] != 0 || index >= 16 || !indexes.Add(index) ||
                    !TryPointerString(image, baseAddress, Long(image, record + 2), out string name))
                {
                    break;
                }

                names.Add(new IndexedName(index, name, baseAddress + (uint)record));
                record += 6;
            }

            // A table needs at least four entries whose indexes are exactly 0..n-1 in any order.
            // It must be followed by an entry whose pointer leads to a NUL byte. That closing
            // entry's index bytes are not checked.
            if (names.Count >= 4 &&
                indexes.SetEquals(Enumerable.Range(0, names.Count)) &&
                record + 6 <= image.Length &&
                TryOffset(image, baseAddress, Long(image, record + 2), 1, out int terminatorOffset) &&
                image[terminatorOffset] == 0)
            {
                tables.Add(names);
                // With the loop's +2, scanning resumes just past the closing entry.
                offset = record + 4;
            }
        }

        return tables;
    }

    private static IReadOnlyDictionary<uint, IReadOnlySet<uint>> MaskComponents(IReadOnlyList<MinedReelStrip> reels)
    {
        // Reels that share any mask are merged transitively. For example, reels {1,2}, {2,3} and
        // {4} yield the components {1,2,3} and {4}.
        var components = new List<HashSet<uint>>();
        foreach (var reel in reels)
        {
            var component = reel.RawMasks.ToHashSet();
            foreach (var existing in components.Where(item => item.Overlaps(component)).ToArray())
            {
                component.UnionWith(existing);
                components.Remove(existing);
            }

            components.Add(component);
        }

        // Each mask maps to the set of its component, so every reel mask has an entry.
        return components.SelectMany(component => component.Select(mask => (component, mask)))
            .ToDictionary(item => item.mask, item => (IReadOnlySet<uint>)item.component);
    }

    private static string CanonicalName(string rawName, IReadOnlyCollection<string> componentNames)
    {
        string token = NameToken(rawName);
        // The party aliases below apply only when some name in the component is a present, hat or
        // champagne token.
        bool hasCoinStrip = componentNames.Select(NameToken).Any(name => name is "PRESENT" or "PRE" or "PRS" or "BOX" or "CPG" or "HAT" or "CHAMPAGNE" or "CHAM");
        // Order matters. With a coin strip, JACKPOT becomes Balloon; without one it falls to the
        // next arm and becomes Jackpot. Any token not listed goes to DisplayName.
        return token switch
        {
            "NOUGHT" or "ZERO" => "O",
            "CROSS" or "EX" => "X",
            "ARROW" or "ARRO" => "Arrow",
            "JPOT" or "JP" or "JACKPOT" or "JPT" when hasCoinStrip => "Balloon",
            "JACKPOT" => "Jackpot",
            "ASTRA" => "Bar",
            "PRESENT" or "PRE" or "PRS" or "BOX" when hasCoinStrip => "Parcel",
            "CHAM" or "CPG" or "CHAMPAGNE" when hasCoinStrip => "Champagne",
            "HAT" when hasCoinStrip => "PartyHat",
            _ => DisplayName(rawName),
        };
    }

    private static string SymbolKind(string name, string rawName)
    {
        string token = NameToken(rawName);
        // O is tested first, so it is always lose.
        if (name == "O")
        {
            return "lose";
        }

        // Arrow, and any raw token containing FEATURE or ending in KEY, count as feature. MONKEY
        // ends in KEY and so also counts as feature.
        if (name == "Arrow" ||
            token.Contains("FEATURE", StringComparison.Ordinal) ||
            token.EndsWith("KEY", StringComparison.Ordinal))
        {
            return "feature";
        }

        // Canonical names outside this list, such as those from DisplayName, are tagged named.
        return name is "X" or "Bar" or "Jackpot" or "Balloon" or "Parcel" or "Champagne" or "PartyHat"
            ? "win"
            : "named";
    }

    private static string DisplayName(string rawName)
    {
        // Drops extra spaces, then uppercases a single-letter word and capitalizes longer words.
        // For example, "red  seven" becomes "Red Seven" and "x" becomes "X".
        string[] words = rawName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words.Select(word =>
            word.Length == 1 && char.IsLetter(word[0])
                ? word.ToUpperInvariant()
                : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));
    }

    private static string NameToken(string name) =>
        string.Join(' ', name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    private static bool TryInlineName(ReadOnlySpan<byte> image, int offset, out string name)
    {
        name = string.Empty;
        if (offset < 0 || offset + InlineNameBytes > image.Length || image[offset + InlineNameBytes - 1] != 0)
        {
            return false;
        }

        ReadOnlySpan<byte> bytes = image.Slice(offset, InlineNameBytes - 1);
        foreach (byte value in bytes)
        {
            if (value is < 32 or > 126)
            {
                return false;
            }
        }

        name = System.Text.Encoding.ASCII.GetString(bytes).Trim();
        // Requires at least one letter or digit after trimming, so a field of only spaces or
        // punctuation fails.
        return name.Length > 0 && name.Any(char.IsLetterOrDigit);
    }

    private static bool TryPointerName(ReadOnlySpan<byte> image, uint baseAddress, int pointerOffset, out string name) =>
        TryPointerString(image, baseAddress, Long(image, pointerOffset), out name);

    private static bool TryPointerString(ReadOnlySpan<byte> image, uint baseAddress, uint address, out string name)
    {
        name = string.Empty;
        if (!TryOffset(image, baseAddress, address, 1, out int nameOffset))
        {
            return false;
        }

        int length = 0;
        // Reads at most nine printable bytes and stops at the first NUL.
        while (length < InlineNameBytes - 1 && nameOffset + length < image.Length && image[nameOffset + length] != 0)
        {
            byte value = image[nameOffset + length];
            if (value is < 32 or > 126)
            {
                return false;
            }

            length++;
        }

        // Fails on an empty string, a string running off the image, or a tenth non-NUL byte.
        if (length == 0 || nameOffset + length >= image.Length || image[nameOffset + length] != 0)
        {
            return false;
        }

        name = System.Text.Encoding.ASCII.GetString(image.Slice(nameOffset, length)).Trim();
        return name.Length > 0 && name.Any(char.IsLetterOrDigit);
    }

    private static bool IsInlineTerminator(ReadOnlySpan<byte> image, int offset) =>
        Long(image, offset) == 0 &&
        TryInlineName(image, offset + 4, out string name) &&
        NameToken(name) == "UNDEFINED";

    private static bool IsPointerTerminator(ReadOnlySpan<byte> image, uint baseAddress, int offset)
    {
        return Long(image, offset) == 0 &&
               TryPointerName(image, baseAddress, offset + 4, out var name) &&
               NameToken(name) is "UD" or "UNDEFINED";
    }

    private static bool TryOffset(ReadOnlySpan<byte> image, uint baseAddress, uint address, int byteCount, out int offset)
    {
        offset = 0;
        // Addresses below the base cannot map into the image.
        if (address < baseAddress || byteCount < 0)
        {
            return false;
        }

        // Uses ulong so that the address minus the base, plus the byte count, cannot overflow
        // before the length check.
        ulong candidate = (ulong)address - baseAddress;
        if (candidate + (uint)byteCount > (ulong)image.Length)
        {
            return false;
        }

        offset = (int)candidate;
        return true;
    }

    private static ushort Word(ReadOnlySpan<byte> image, int offset) =>
        offset >= 0 && offset + 2 <= image.Length ? BinaryPrimitives.ReadUInt16BigEndian(image.Slice(offset)) : (ushort)0;

    /// <summary>
    /// Reads a big-endian long and returns 0 when fewer than four bytes remain.
    /// </summary>
    private static uint Long(ReadOnlySpan<byte> image, int offset) =>
        offset >= 0 && offset + 4 <= image.Length ? BinaryPrimitives.ReadUInt32BigEndian(image.Slice(offset)) : 0;

    private readonly record struct RawSymbolName(uint Mask, string Name, uint Address);
    private readonly record struct IndexedName(int Index, string Name, uint Address);
}
