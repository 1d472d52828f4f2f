/*
 * Finds reel strips in a big-endian flat image, mapped at a base address, by linking three kinds
 * of records probed at every even offset. Reel definitions give a step count and a width table
 * whose widths sum to that count. Initialiser runs are consecutive 22-byte records that point at
 * those definitions and carry ascending handler addresses. Descriptors are 22-byte records tagged
 * 0x0102 that carry a handler and a mask table. Mine tries every run against every descriptor,
 * shifting all of the run's handlers by one common displacement so each lands on a unique
 * descriptor, then reads one stop-mask table per reel. A chain is returned only when it is the
 * single match or the single longest one; otherwise the result carries a reason naming the first
 * stage that came up empty.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds the ordinary-duplicated reel stepper shared by several machine families. Related graphics descriptors nested inside another module's
/// slot table are deliberately ignored; only the common runtime descriptor (0x0102) is accepted as the strip chain's anchor.
/// </summary>
public sealed class ReelStripMiner
{
    /// <summary>
    /// Only the first 16 bytes of an initialiser record are read, but consecutive records are still
    /// stepped by the full 22 bytes.
    /// </summary>
    private const int InitialiserBytes = 22;
    private const int DescriptorBytes = 22;
    private const ushort DescriptorTag = 0x0102;
    /// <summary>
    /// Reel bounds cap run length, and symbol and step bounds filter definitions; a definition must
    /// also have at least as many steps as symbols.
    /// </summary>
    private const int MinimumReels = 3, MaximumReels = 16, MinimumSymbols = 2, MaximumSymbols = 64;
    private const int MinimumSteps = 8, MaximumSteps = 1024;

    public ReelStripMiningResult Mine(ReadOnlySpan<byte> image, uint baseAddress)
    {
        if (image.IsEmpty)
            return Failed("the flat image is empty");
        var definitions = FindDefinitions(image, baseAddress);
        var initialiserRuns = FindInitialiserRuns(image, baseAddress, definitions);
        var descriptors = FindDescriptors(image, baseAddress);
        var matches = new List<IReadOnlyList<MinedReelStrip>>();
        foreach (var run in initialiserRuns)
            foreach (var descriptor in descriptors)
            {
                // The displacement is signed because descriptor handlers may lie above or below
                // the initialiser handlers. For example, a run starting at handler 0x1000 and a
                // descriptor with handler 0x5000 give 0x4000, which PairRun adds to every handler
                // in the run.
                long displacement = (long)descriptor.Handler - run[0].Handler;
                var reels = PairRun(image, baseAddress, run, descriptors, displacement);
                // Different descriptor choices can rebuild the same chain, so chains are compared
                // by their strip table addresses and each is kept once.
                if (reels is not null && !matches.Any(existing => SameChain(existing, reels)))
                    matches.Add(reels);
            }

        if (matches.Count == 1)
            return Succeeded(image, baseAddress, matches[0]);
        if (matches.Count > 1)
        {
            // Only a single most complete chain is accepted; equally complete chains remain ambiguous and must not be silently collapsed.
            int longest = matches.Max(match => match.Count);
            var longestChains = matches.Where(match => match.Count == longest).ToArray();
            if (longestChains.Length == 1)
                return Succeeded(image, baseAddress, longestChains[0]);
            return Failed($"{longestChains.Length} equally complete descriptor chains remain ambiguous");
        }

        // The reason names the earliest stage that found nothing. When every stage found
        // candidates, the detail lists handlers and definitions for the first run only, with each
        // definition shown as address/symbol count.
        string reason = definitions.Count == 0
            ? "no reel definition has widths that sum to its revolution step count"
            : initialiserRuns.Count == 0
                ? $"found {definitions.Count} reel definition candidate(s), but no initialiser list points to them"
                : descriptors.Count == 0
                    ? "no duplicated 0x0102 reel descriptors point to readable image tables"
                    : $"{initialiserRuns.Count} initialiser list(s) and {descriptors.Count} descriptor(s) "
                      + "do not form one complete chain "
                      + $"(initialiser handlers {string.Join(",", initialiserRuns[0].Select(item => $"{item.Handler:X8}"))}; "
                      + $"definitions {string.Join(",", initialiserRuns[0].Select(item => $"{item.Definition.Address:X8}/{item.Definition.Widths.Count}"))}; "
                      + $"descriptors {string.Join(",", descriptors.Select(item => $"{item.Handler:X8}->{item.Table:X8}"))})";
        return Failed(reason);
    }

    private static IReadOnlyDictionary<uint, Definition> FindDefinitions(ReadOnlySpan<byte> image, uint baseAddress)
    {
        var result = new Dictionary<uint, Definition>();
        // Each probe needs 8 bytes: a step count, a symbol count, then a 32-bit pointer to the
        // widths table.
        for (int offset = 0; offset + 8 <= image.Length; offset += 2)
        {
            ushort steps = Word(image, offset), symbols = Word(image, offset + 2);
            uint widthsAddress = Long(image, offset + 4);
            if (steps is < MinimumSteps or > MaximumSteps || symbols is < MinimumSymbols or > MaximumSymbols || steps < symbols)
                continue;
            if (!TryOffset(image, baseAddress, widthsAddress, symbols * sizeof(ushort), out int tableOffset))
                continue;
            var widths = new int[symbols];
            int sum = 0;
            bool valid = true;
            for (int symbol = 0; symbol < symbols; symbol++)
            {
                ushort width = Word(image, tableOffset + symbol * 2);
                // A zero width, or one wider than the whole revolution, rejects the record. The
                // widths must then add up exactly, e.g. 20 steps with widths 8, 6 and 6.
                if (width == 0 || width > steps)
                {
                    valid = false;
                    break;
                }
                widths[symbol] = width;
                sum += width;
            }
            if (!valid || sum != steps)
                continue;
            uint address = baseAddress + (uint)offset;
            // Keyed by the record's own address so that TryInitialiser can match the definition
            // pointer it reads directly against this dictionary.
            result[address] = new Definition(address, steps, widthsAddress, widths);
        }
        return result;
    }

    private static IReadOnlyList<IReadOnlyList<Initialiser>> FindInitialiserRuns(ReadOnlySpan<byte> image, uint baseAddress, IReadOnlyDictionary<uint, Definition> definitions)
    {
        var runs = new List<IReadOnlyList<Initialiser>>();
        for (int offset = 0; offset + InitialiserBytes <= image.Length; offset += 2)
        {
            if (!TryInitialiser(image, baseAddress, definitions, offset, out var first))
                continue;
            if (offset >= InitialiserBytes && TryInitialiser(image, baseAddress, definitions, offset - InitialiserBytes, out _))
                continue; // Only start once from a complete aligned run so a consecutive run is not duplicated by each member.
            var run = new List<Initialiser> { first };
            // A run grows over successive 22-byte records until one fails to match or sixteen
            // reels are collected. Runs shorter than three, or whose handlers do not strictly
            // increase, are dropped.
            for (int cursor = offset + InitialiserBytes; run.Count < MaximumReels && TryInitialiser(image, baseAddress, definitions, cursor, out var next); cursor += InitialiserBytes)
                run.Add(next);
            if (run.Count >= MinimumReels && HandlersIncrease(run))
                runs.Add(run);
        }
        return runs;
    }

    private static bool TryInitialiser(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        IReadOnlyDictionary<uint, Definition> definitions,
        int offset,
        out Initialiser initialiser)
    {
        initialiser = default;
        if (offset < 0 || offset + InitialiserBytes > image.Length)
            return false;
        uint handler = Long(image, offset), definition = Long(image, offset + 4), pointer1 = Long(image, offset + 8), pointer2 = Long(image, offset + 12);
        // The first pointer becomes the handler and must lie in the image. The second must be the
        // exact address of a found definition, and the other two must point past the image end.
        if (!IsImagePointer(image, baseAddress, handler) || !definitions.TryGetValue(definition, out var target)
            || !IsRuntimePointer(image, baseAddress, pointer1) || !IsRuntimePointer(image, baseAddress, pointer2))
            return false;
        initialiser = new Initialiser(baseAddress + (uint)offset, handler, target);
        return true;
    }

    private static IReadOnlyList<Descriptor> FindDescriptors(ReadOnlySpan<byte> image, uint baseAddress)
    {
        var candidates = new List<Descriptor>();
        for (int offset = 0; offset + DescriptorBytes <= image.Length; offset += 2)
        {
            if (Word(image, offset + 4) != DescriptorTag)
                continue;
            // Fields are read at fixed offsets around the tag at 4: config at 0, state at 6,
            // handler at 10, table at 14 and tail at 18. Only config must be a runtime pointer;
            // the rest must point into the image.
            uint config = Long(image, offset), state = Long(image, offset + 6), handler = Long(image, offset + 10), table = Long(image, offset + 14), tail = Long(image, offset + 18);
            if (!IsRuntimePointer(image, baseAddress, config) || !IsImagePointer(image, baseAddress, state) || !IsImagePointer(image, baseAddress, handler) || !IsImagePointer(image, baseAddress, table) || !IsImagePointer(image, baseAddress, tail))
                continue;
            candidates.Add(new Descriptor(baseAddress + (uint)offset, config, state, handler, table, tail));
        }
        var canonical = new List<Descriptor>();
        foreach (var group in candidates.GroupBy(item => (item.Handler, item.Table)))
        {
            // Of several descriptors with the same handler and table, keep the later member of the last directly adjacent pair,
            // or the highest address when none are adjacent.
            var ordered = group.OrderBy(item => item.Address).ToArray();
            // A single-member group has no pairs, so the default tuple's null Second falls back to
            // the highest address. For example, members at 0x100, 0x116 and 0x200 keep 0x116,
            // because only the first pair is exactly 22 bytes apart.
            var keptDescriptor = ordered.Zip(ordered.Skip(1)).LastOrDefault(pair => pair.Second.Address - pair.First.Address == DescriptorBytes).Second ?? ordered[^1];
            canonical.Add(keptDescriptor);
        }
        // Grouping does not preserve address order, so the list is re-sorted and callers and the
        // diagnostic text see descriptors in image order.
        canonical.Sort((left, right) => left.Address.CompareTo(right.Address));
        return canonical;
    }

    private static IReadOnlyList<MinedReelStrip>? PairRun(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        IReadOnlyList<Initialiser> run,
        IReadOnlyList<Descriptor> descriptors,
        long displacement)
    {
        // All descriptors in the chain must be physically ascending before the table data can be trusted.
        var paired = new List<Descriptor>(run.Count);
        uint previous = 0;
        for (int index = 0; index < run.Count; index++)
        {
            // For example, handlers 0x1000, 0x1040 and 0x1080 with displacement 0x4000 must reach
            // descriptors whose handlers are 0x5000, 0x5040 and 0x5080. A shifted handler outside
            // the 32-bit range ends the attempt.
            long handler = run[index].Handler + displacement;
            if (handler < 0 || handler > uint.MaxValue)
                return null;
            var matchingDescriptors = descriptors.Where(descriptor => descriptor.Handler == (uint)handler).ToArray();
            // No match or several matches reject the chain, as does a descriptor that does not
            // come after the previous one. Because previous starts at 0, the first descriptor only
            // needs a nonzero address.
            if (matchingDescriptors.Length != 1 || matchingDescriptors[0].Address <= previous)
                return null;
            var descriptor = matchingDescriptors[0];
            previous = descriptor.Address;
            paired.Add(descriptor);
        }
        var reels = new List<MinedReelStrip>(run.Count);
        for (int index = 0; index < run.Count; index++)
        {
            var descriptor = paired[index];
            // The mask count comes from this reel's own definition, so a table is read with
            // exactly one mask per symbol.
            if (!TryReadStrip(image, baseAddress, descriptor.Table, run[index].Definition.Widths.Count, out var masks, out var trailing))
                return null;
            // A strip without trailing boundary masks is accepted only when a neighbouring reel of equal symbol count has its table packed directly beside it.
            if (trailing.Count == 0 && !HasPackedTableNeighbour(run, paired, index))
                return null;
            reels.Add(new MinedReelStrip(index, run[index].Address, run[index].Definition.Address, run[index].Definition.Steps, run[index].Definition.WidthsAddress, run[index].Definition.Widths, descriptor.Address, descriptor.Table, masks, trailing));
        }
        return reels;
    }

    private static bool HasPackedTableNeighbour(IReadOnlyList<Initialiser> run, IReadOnlyList<Descriptor> descriptors, int index)
    {
        int symbols = run[index].Definition.Widths.Count;
        // For example, five symbols give 20 mask bytes, so tables at 0x2000 and 0x2014 count as
        // packed. The next table must start exactly that far above this one, or this one exactly
        // that far above the previous one.
        uint maskBytes = (uint)(symbols * sizeof(uint));
        // A neighbour only counts when it has the same symbol count and its table lies exactly one mask table away.
        bool nextEstablished = index + 1 < run.Count;
        if (nextEstablished)
            nextEstablished = run[index + 1].Definition.Widths.Count == symbols && descriptors[index + 1].Table - descriptors[index].Table == maskBytes;
        bool previousEstablished = index > 0;
        if (previousEstablished)
            previousEstablished = run[index - 1].Definition.Widths.Count == symbols && descriptors[index].Table - descriptors[index - 1].Table == maskBytes;
        return nextEstablished || previousEstablished;
    }

    private static bool TryReadStrip(
        ReadOnlySpan<byte> image,
        uint baseAddress,
        uint tableAddress,
        int symbolCount,
        out IReadOnlyList<uint> masks,
        out IReadOnlyList<uint> trailing)
    {
        masks = Array.Empty<uint>();
        trailing = Array.Empty<uint>();
        // checked makes an overflowing product throw instead of wrapping; counts coming from
        // definitions stay at or below 64.
        int maskBytes = checked(symbolCount * sizeof(uint));
        if (!TryOffset(image, baseAddress, tableAddress, maskBytes, out int offset))
            return false;
        var data = new uint[symbolCount];
        for (int index = 0; index < symbolCount; index++)
            data[index] = Long(image, offset + index * sizeof(uint));
        if (data.Length == 0)
            return false;
        masks = data;
        // Some modules then append two boundary masks, the first repeating a mask at one end of the stop data.
        // This tail is kept separately from the masks.
        if (TryOffset(image, baseAddress, tableAddress, maskBytes + sizeof(long), out _))
        {
            uint first = Long(image, offset + maskBytes), second = Long(image, offset + maskBytes + sizeof(uint));
            if (first == data[0] || first == data[^1])
                trailing = new[] { first, second };
        }
        return true;
    }

    private static ReelStripMiningResult Succeeded(ReadOnlySpan<byte> image, uint baseAddress, IReadOnlyList<MinedReelStrip> reels)
    {
        // Identity mining runs only for an accepted chain and receives the same image and base
        // address.
        var identities = ReelSymbolIdentityMiner.Mine(image, baseAddress, reels);
        return new ReelStripMiningResult(reels, identities, null);
    }

    private static bool SameChain(IReadOnlyList<MinedReelStrip> left, IReadOnlyList<MinedReelStrip> right)
        => left.Count == right.Count && left.Select(reel => reel.StripTableAddress).SequenceEqual(right.Select(reel => reel.StripTableAddress));

    private static bool HandlersIncrease(IReadOnlyList<Initialiser> run)
    {
        // The comparison is strict, so two equal neighbouring handlers also reject the run.
        for (int index = 1; index < run.Count; index++)
            if (run[index].Handler <= run[index - 1].Handler)
                return false;
        return true;
    }

    private static bool IsImagePointer(ReadOnlySpan<byte> image, uint baseAddress, uint address)
        => TryOffset(image, baseAddress, address, 1, out _);

    private static bool IsRuntimePointer(ReadOnlySpan<byte> image, uint baseAddress, uint address)
    {
        ulong end = (ulong)baseAddress + (ulong)image.Length;
        // The end is computed in 64 bits, so a base near the top of the address range cannot wrap.
        // A runtime pointer must lie at or past the image end and below 0x7000_0000.
        return address >= end && address < 0x7000_0000;
    }

    private static bool TryOffset(ReadOnlySpan<byte> image, uint baseAddress, uint address, int byteCount, out int offset)
    {
        offset = 0;
        if (address < baseAddress || byteCount < 0)
            return false;
        // 64-bit arithmetic keeps the range check from overflowing. For example, with base 0x1000
        // and a 0x100-byte image, address 0x10F8 is accepted for 8 bytes (0xF8 + 8 = 0x100) but
        // rejected for 9.
        ulong delta = (ulong)address - baseAddress;
        if (delta + (uint)byteCount > (ulong)image.Length)
            return false;
        offset = (int)delta;
        return true;
    }

    /// <summary>
    /// Both readers are big-endian and return 0 outside the image instead of throwing.
    /// </summary>
    private static ushort Word(ReadOnlySpan<byte> image, int offset) => offset < 0 || offset + 2 > image.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16BigEndian(image[offset..]);
    private static uint Long(ReadOnlySpan<byte> image, int offset) => offset < 0 || offset + 4 > image.Length ? 0 : BinaryPrimitives.ReadUInt32BigEndian(image[offset..]);

    /// <summary>
    /// A failure carries no reels and an empty identity map, so only the reason string tells
    /// failures apart.
    /// </summary>
    private static ReelStripMiningResult Failed(string reason) => new(Array.Empty<MinedReelStrip>(), new Dictionary<uint, MinedReelSymbolIdentity>(), reason);

    private sealed record Definition(uint Address, int Steps, uint WidthsAddress, IReadOnlyList<int> Widths);
    /// <summary>
    /// Handler is the initialiser's first pointer; PairRun shifts it by the displacement to reach a
    /// descriptor handler.
    /// </summary>
    private readonly record struct Initialiser(uint Address, uint Handler, Definition Definition);
    private sealed record Descriptor(uint Address, uint Config, uint State, uint Handler, uint Table, uint TailHandler);
}
