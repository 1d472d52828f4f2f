/*
 * Tests every even offset of the image for a six-byte record whose pointer leads to a short
 * printable name in the same image, then chains records lying exactly one record apart into runs.
 * A run that reads as a switch list stays whole, and any other run is cut by SplitRun. TryClassify
 * then types each run or piece from its selectors and any service names. Score rates each
 * surviving piece, and Mine numbers the pieces within each kind from that score.
 */
using System.Buffers.Binary;
using System.Text;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds in a ROM image the derivative's own output / input-switch tables.
///
/// The tables are laid out as records of six bytes -- a 16-bit data selector followed by a big-endian
/// pointer at the NUL terminated ASCII name that the debug console prints. Records that are each other's
/// neighbour are first chained into runs. A run is split where its name pointers stop moving in one
/// direction or jump too far, and every segment of at least four records is classified on its own as a
/// lamp list or a switch list. Service switches are recognised by name.
/// </summary>
public sealed class RomTableMiner
{
    public const int RecordSize = 6;

    // Fewer adjacent records than this are not taken as a table.
    private const int MinimumRecords = 4;

    // Adjacent records whose name pointers are farther apart than this belong to different tables.
    private const long NameRegionJump = 0x200;

    /// <summary>
    /// Matched after all whitespace is removed from a name and without regard to case, so "serv.
    /// door" still counts.
    /// </summary>
    private static readonly HashSet<string> ServiceInputNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "RAMCLEAR", "REFILL", "TEST", "DUMP", "TOPUP", "SERV.DOOR", "CASH.DOOR", "HOPP.DOOR",
    };

    /// <returns> Every candidate found, strongest first within each kind. </returns>
    public IReadOnlyList<MinedTableCandidate> Mine(ReadOnlySpan<byte> image, uint baseAddress)
    {
        // Keyed by image offset, so Add never sees a repeated key. Records may overlap, because a
        // candidate is tried every two bytes while a record spans six.
        var records = new Dictionary<int, MinedTableEntry>();
        for (int offset = 0; offset <= image.Length - RecordSize; offset += 2)
        {
            if (TryReadEntry(image, baseAddress, offset, out var entry))
            {
                records.Add(offset, entry);
            }
        }

        var found = new List<MinedTableCandidate>();
        // A run starts only at a record with no record six bytes before it, so each chain is
        // collected once, from its head.
        foreach (int start in records.Keys.Order())
        {
            if (records.ContainsKey(start - RecordSize))
            {
                continue;
            }

            var run = new List<(int Offset, MinedTableEntry Entry)>();
            for (int offset = start; records.TryGetValue(offset, out var entry); offset += RecordSize)
            {
                run.Add((offset, entry));
            }

            if (run.Count < MinimumRecords)
            {
                continue;
            }

            // A run that classifies as a switch list as a whole is kept whole. Anything else is first
            // split where the name pointers stop moving in one direction.
            var segments = TryClassify(run, out var wholeRun) && wholeRun == MinedTableKind.Switch
                ? new List<(int Offset, MinedTableEntry Entry)>[] { run }
                : SplitRun(run);
            foreach (var segment in segments)
            {
                if (segment.Count < MinimumRecords || !TryClassify(segment, out var kind))
                {
                    continue;
                }

                var entries = segment.Select(item => item.Entry).ToArray();
                // Rank is set below, once every candidate of the kind is known. The end is six
                // bytes per record past the start: ten records at 0x1000 end at 0x103C.
                found.Add(new MinedTableCandidate
                {
                    Kind = kind,
                    StartAddress = baseAddress + (uint)segment[0].Offset,
                    EndAddressExclusive = baseAddress + (uint)segment[0].Offset + (uint)entries.Length * RecordSize,
                    Entries = entries,
                    Rank = 0,
                    Score = Score(kind, entries),
                    SplitConfidence = TableSplitConfidence.High,
                    Source = FactSource.RomTable,
                });
            }
        }

        var ranked = new List<MinedTableCandidate>();
        // Ranks count from 1 within each kind, highest score first, with the lower start address
        // breaking ties. The final order is kind in enum order, then rank, then address.
        foreach (var kind in Enum.GetValues<MinedTableKind>())
        {
            var ordered = found
                .Where(candidate => candidate.Kind == kind)
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.StartAddress)
                .ToArray();
            for (int index = 0; index < ordered.Length; index++)
            {
                ranked.Add(ordered[index] with { Rank = index + 1 });
            }
        }

        return ranked
            .OrderBy(candidate => candidate.Kind)
            .ThenBy(candidate => candidate.Rank)
            .ThenBy(candidate => candidate.StartAddress)
            .ToArray();
    }

    /// <summary>
    /// Both fields are big-endian. The pointer must land inside the image as mapped at baseAddress.
    /// The name there must be 2 to 80 printable ASCII bytes ending in a NUL that lies within the
    /// image. Any other case, including reaching the image end or 81 printable bytes in a row,
    /// rejects the offset.
    /// </summary>
    private static bool TryReadEntry(ReadOnlySpan<byte> image, uint baseAddress, int offset, out MinedTableEntry entry)
    {
        uint pointer = BinaryPrimitives.ReadUInt32BigEndian(image.Slice(offset + 2, 4));
        if (pointer < baseAddress || pointer >= (ulong)baseAddress + (uint)image.Length)
        {
            entry = null!;
            return false;
        }

        int nameOffset = checked((int)(pointer - baseAddress));
        for (int displayed = 0; nameOffset + displayed < image.Length && displayed <= 80; displayed++)
        {
            byte value = image[nameOffset + displayed];
            if (value == 0)
            {
                // Names shorter than two characters are not item names.
                if (displayed < 2)
                {
                    entry = null!;
                    return false;
                }

                entry = new MinedTableEntry
                {
                    Selector = BinaryPrimitives.ReadUInt16BigEndian(image.Slice(offset, 2)),
                    NamePointer = pointer,
                    Name = Encoding.ASCII.GetString(image.Slice(nameOffset, displayed)),
                };
                return true;
            }

            if (value is < 32 or > 126)
            {
                entry = null!;
                return false;
            }
        }

        entry = null!;
        return false;
    }

    /// <summary>
    /// A cut falls where consecutive name pointers differ by more than NameRegionJump, or where
    /// they turn against the direction seen so far. Zero steps neither cut nor set a direction, and
    /// each cut clears the direction. For pointers 100, 110, 120, 115, the step of -5 follows a
    /// rising direction, so 115 opens a new segment.
    /// </summary>
    private static IReadOnlyList<List<(int Offset, MinedTableEntry Entry)>> SplitRun(
        IReadOnlyList<(int Offset, MinedTableEntry Entry)> run)
    {
        var segments = new List<List<(int Offset, MinedTableEntry Entry)>>();
        var current = new List<(int Offset, MinedTableEntry Entry)> { run[0] };
        int state = 0;

        for (int index = 1; index < run.Count; index++)
        {
            long delta = (long)run[index].Entry.NamePointer - (long)run[index - 1].Entry.NamePointer;
            int sign = Math.Sign(delta);
            bool jump = Math.Abs(delta) > NameRegionJump;
            bool reverse = !jump && sign != 0 && state != 0 && sign != state;
            if (jump || reverse)
            {
                segments.Add(current);
                current = new List<(int Offset, MinedTableEntry Entry)>();
                state = 0;
            }

            current.Add(run[index]);
            if (!jump && sign != 0)
            {
                state = sign;
            }
        }

        segments.Add(current);

        // Short segments are joined to the segment before them (the first one to the segment after it)
        // so their records are not lost to the four record minimum.
        for (int index = 0; index < segments.Count;)
        {
            // For segment sizes 2, 5, 3 the first is put in front of the second, giving 7 and 3,
            // and then the 3 joins the 7, leaving one segment of ten. A lone segment is kept at
            // any size.
            if (segments[index].Count >= MinimumRecords || segments.Count == 1)
            {
                index++;
            }
            else if (index > 0)
            {
                segments[index - 1].AddRange(segments[index]);
                segments.RemoveAt(index);
            }
            else
            {
                segments[1].InsertRange(0, segments[0]);
                segments.RemoveAt(0);
            }
        }

        return segments;
    }

    /// <summary>
    /// The first rule that holds decides. A service name with all switch selectors gives Switch.
    /// All lamp selectors give Lamp. Otherwise, a physical switch selector with all switch
    /// selectors gives Switch. Physical switch selectors also count as lamp selectors, so the last
    /// rule applies only when some selector lies in the 0x1000 band. On failure the result is false
    /// with kind Lamp.
    /// </summary>
    private static bool TryClassify(IReadOnlyList<(int Offset, MinedTableEntry Entry)> segment, out MinedTableKind kind)
    {
        var selectors = segment.Select(item => item.Entry.Selector).ToArray();

        // Decided by what the names say first: a list holding a service input is a switch list as long
        // as all its selectors are switch selectors.
        if (segment.Select(item => item.Entry.Name.Trim()).ToArray().Any(IsServiceInputName))
        {
            if (selectors.All(IsSwitchSelector))
            {
                kind = MinedTableKind.Switch;
                return true;
            }
        }

        if (selectors.All(IsLampSelector))
        {
            kind = MinedTableKind.Lamp;
            return true;
        }

        if (selectors.Any(IsPhysicalSwitchSelector) && selectors.All(IsSwitchSelector))
        {
            kind = MinedTableKind.Switch;
            return true;
        }

        kind = MinedTableKind.Lamp;
        return false;
    }

    private static bool IsServiceInputName(string name)
    {
        return ServiceInputNames.Contains(new string(name.Where(character => !char.IsWhiteSpace(character)).ToArray()));
    }

    private static bool IsLampSelector(ushort selector)
    {
        // Accepts 0xFFFF, values up to 0x01FF, and a top nibble of 4 with low twelve bits at most
        // 0x01FF: 0x4123 passes, 0x4200 fails.
        return selector == 0xFFFF || selector <= 0x01FF || ((selector & 0xF000) == 0x4000 && (selector & 0x0FFF) <= 0x01FF);
    }

    private static bool IsPhysicalSwitchSelector(ushort selector)
    {
        return (selector & 0xF000) == 0x4000 && (selector & 0x0FFF) <= 0x01FF;
    }

    private static bool IsSwitchSelector(ushort selector)
    {
        // Accepts what IsLampSelector accepts, plus the 0x1000 band up to 0x13FF.
        return selector == 0xFFFF
               || selector <= 0x01FF
               || ((selector & 0xF000) == 0x1000 && (selector & 0x0FFF) <= 0x03FF)
               || IsPhysicalSwitchSelector(selector);
    }

    /// <summary>
    /// The score is 25, plus one per entry up to 40, plus four per known name up to 24. It adds 10
    /// when all non-zero pointer steps go one way, 5 when at least three quarters of the names are
    /// distinct, and 5 for a switch list, capped at 100. A twelve-entry switch list with three
    /// known names, rising pointers and distinct names scores 25+12+12+10+5+5 = 69.
    /// </summary>
    private static int Score(MinedTableKind kind, IReadOnlyList<MinedTableEntry> entries)
    {
        var knownSwitches = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "START", "AUTO", "AUTOPLAY", "TRANSFER", "CANCEL", "HOLD 1", "HOLD1", "HOLD 2", "HOLD2",
            "HOLD 3", "HOLD3", "NUDGE NOW", "RAM CLEAR",
        };
        string[] names = entries.Select(entry => entry.Name.Trim()).ToArray();
        int score = 25 + Math.Min(entries.Count, 40);
        score += Math.Min(names.Count(knownSwitches.Contains) * 4, 24);

        long[] deltas = entries.Zip(entries.Skip(1), (left, right) => (long)right.NamePointer - left.NamePointer)
            .Where(delta => delta != 0).ToArray();
        if (deltas.Length == 0 || deltas.All(delta => delta < 0) || deltas.All(delta => delta > 0))
        {
            score += 10;
        }

        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() * 4 >= entries.Count * 3)
        {
            score += 5;
        }

        if (kind == MinedTableKind.Switch)
        {
            score += 5;
        }

        return Math.Min(score, 100);
    }
}
