/*
 * Checks one game catalog record before use and rejects the first broken rule it meets by throwing
 * InvalidDataException. Validate first checks the record's identity: the fingerprint, the title,
 * the identity provenance and the role. It then hands each optional section to its own checker.
 * Most sections may be absent, but any section that is present must be complete. Every address,
 * count and source passes through the shared helpers ValidateAddress, ValidatePositive,
 * ValidateNonNegative and RequireSource, so the rules for zero addresses and provenance are the
 * same everywhere. Strip tables are also compared against the reel geometry when both are present.
 */
using Dalvidex.Core.Devices;
using Dalvidex.Core.Programs.Mining;

namespace Dalvidex.Core.Programs;

/// <summary>Defines the minimum honest contract for one verified Program catalog record.</summary>
public static class ProgramRecordValidation
{
    /// <summary>
    /// Validates the complete verified public contract. Facts retain their provenance: hardware
    /// offsets are address facts, while dimensions and identity evidence carry their own source.
    /// </summary>
    public static void Validate(ProgramRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The property pattern also rejects a null fingerprint, since null never matches { Length:
        // 64 }. The length test runs before IsHex, so IsHex only ever sees exactly 64 characters.
        if (record.Sha256 is not { Length: 64 } || !IsHex(record.Sha256))
            throw new InvalidDataException("sha256 must be the 64 hexadecimal characters of the flat program image.");
        if (string.IsNullOrWhiteSpace(record.Title)) throw new InvalidDataException("title must not be empty.");
        RequireSource(record.IdentitySource, "identitySource");
        // Enum.IsDefined rejects any integer cast to the enum that is not a named member, so a
        // stray numeric role from the data fails here.
        if (!Enum.IsDefined(record.Role)) throw new InvalidDataException($"role '{record.Role}' is not recognised.");

        ValidateLamps(record.Lamps);
        ValidateTableCandidates(record.TableCandidates);
        ValidateAddress(record.LiveLampTableAddress, "liveLampTableAddress");
        ValidateLeds(record.Leds);
        ValidateReels(record.Reels);
        // Reels are validated before strips, so by this point the reel indices are known to be
        // unique and non-null. That lets ValidateStrips build its index dictionary without meeting
        // duplicate keys.
        ValidateStrips(record.Strips, record.Reels);
        ValidateReelState(record.ReelState);
        ValidateMoney(record.Money);
        ValidateImageDigest(record.ImageDigest);
        ValidateOffers(record.Offers);
        ValidateFeatures(record.Features);
        ValidatePlugs(record.Plugs);
    }

    /// <summary>Validates strip tables without requiring reel geometry to be present.</summary>
    public static void ValidateStrips(ProgramRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // When record.Reels is null, the geometry comparison is skipped and only the strip table's
        // own consistency is checked.
        ValidateReels(record.Reels);
        ValidateStrips(record.Strips, record.Reels);
    }


    /// <summary>
    /// Uri.IsHexDigit accepts 0-9, a-f and A-F, so fingerprints in either case pass. An empty
    /// string would return true, but the caller has already required 64 characters.
    /// </summary>
    private static bool IsHex(string value)
    {
        foreach (var c in value)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        return true;
    }
    private static void ValidateLamps(IReadOnlyList<ProgramLampDefinition>? lamps)
    {
        if (lamps is null) return;
        // Slugs are compared case-insensitively, so "Win" and "win" count as the same slug and the
        // second one is rejected.
        var slugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lamp in lamps)
        {
            if (lamp is null || string.IsNullOrWhiteSpace(lamp.Slug) || string.IsNullOrWhiteSpace(lamp.DisplayName))
                throw new InvalidDataException("Every lamp needs a slug and displayName.");
            if (!slugs.Add(lamp.Slug)) throw new InvalidDataException($"Lamp slug '{lamp.Slug}' is declared twice.");
            RequireSource(lamp.Source, $"lamps.{lamp.Slug}.source");
        }
    }

    private static void ValidateLeds(ProgramLedTable? leds)
    {
        if (leds is null) return;
        // A missing leds section is allowed, but once it is present the digits array is mandatory.
        if (leds.Digits is null) throw new InvalidDataException("leds.digits must be an array.");
        RequireSource(leds.Source, "leds.source");
        foreach (var digit in leds.Digits)
        {
            // ColumnShift is capped at 24, which leaves eight bits between the shift and bit 32 of
            // a matrix row.
            if (digit.MatrixRow < 0 || digit.ColumnShift < 0 || digit.ColumnShift > 24)
                throw new InvalidDataException("Every LED digit must fit within one 32-bit lamp-matrix row.");
        }
    }

    private static void ValidateTableCandidates(IReadOnlyList<MinedTableCandidate>? candidates)
    {
        if (candidates is null) return;
        var starts = new HashSet<uint>();
        foreach (var candidate in candidates)
        {
            if (candidate is null || candidate.Entries is null || candidate.Entries.Count == 0)
                throw new InvalidDataException("Every table candidate must contain entries.");
            // Each entry occupies six bytes, so a table starting at 0x1000 with 4 entries must end
            // exclusively at 0x1018. The end-greater-than-start test runs first, so the uint
            // subtraction cannot wrap. The ulong casts keep the multiplication from overflowing.
            if (!starts.Add(candidate.StartAddress) || candidate.EndAddressExclusive <= candidate.StartAddress
                || (ulong)(candidate.EndAddressExclusive - candidate.StartAddress) != (ulong)candidate.Entries.Count * 6u)
                throw new InvalidDataException("Table candidate ranges must be unique and match their entries.");
            // Rank counts from 1, and Score must lie between 0 and 100 inclusive.
            if (!Enum.IsDefined(candidate.Kind) || !Enum.IsDefined(candidate.SplitConfidence)
                || candidate.Rank < 1 || candidate.Score is < 0 or > 100)
                throw new InvalidDataException("Table candidate metadata is not valid.");
            RequireSource(candidate.Source, $"tableCandidates.{candidate.StartAddress:X8}.source");
            foreach (var entry in candidate.Entries)
                if (entry is null || string.IsNullOrEmpty(entry.Name)) throw new InvalidDataException("Every table entry must have a non-empty name.");
        }
    }

    private static void ValidateReels(IReadOnlyList<ProgramReelDefinition>? reels)
    {
        if (reels is null) return;
        var indices = new HashSet<int>();
        foreach (var reel in reels)
        {
            // A null reel, a negative index and a repeated index all produce the same error.
            // HashSet.Add returns false for a repeated index.
            if (reel is null || reel.RomReelIndex < 0 || !indices.Add(reel.RomReelIndex))
                throw new InvalidDataException("Reel indices must be unique and non-negative.");
            // SymbolCount is required, because ValidatePositive throws on null. RestingStep is
            // optional.
            ValidatePositive(reel.SymbolCount, $"reels.{reel.RomReelIndex}.symbolCount");
            ValidateNonNegative(reel.RestingStep, $"reels.{reel.RomReelIndex}.restingStep");
        }
        // After sorting, each index must equal its position. For example, indices {0,1,3} fail at
        // position 2. An empty list passes.
        var ordered = indices.OrderBy(static index => index).ToArray();
        for (var expected = 0; expected < ordered.Length; expected++)
            if (ordered[expected] != expected) throw new InvalidDataException("Reel indices must be contiguous from zero.");
    }

    private static void ValidateStrips(ProgramReelStripTable? table, IReadOnlyList<ProgramReelDefinition>? geometry)
    {
        if (table is null) return;
        if (string.IsNullOrWhiteSpace(table.Program) || table.Symbols is null || table.Strips is null)
            throw new InvalidDataException("strips.program must be named and its symbols and strips must be arrays.");
        // A symbol is identified by its (Bank, Name) pair, compared case-sensitively. The same
        // name may therefore appear once in each bank.
        var symbols = new HashSet<(string Bank, string Name)>();
        foreach (var symbol in table.Symbols)
        {
            if (symbol is null || string.IsNullOrWhiteSpace(symbol.Bank) || string.IsNullOrWhiteSpace(symbol.Name)
                || string.IsNullOrWhiteSpace(symbol.Kind) || string.IsNullOrWhiteSpace(symbol.Asset))
                throw new InvalidDataException("Every reel symbol needs a bank, name, kind and asset.");
            if (!symbols.Add((symbol.Bank, symbol.Name))) throw new InvalidDataException($"Symbol '{symbol.Bank}.{symbol.Name}' is declared twice.");
            RequireSource(symbol.Source, $"strips.symbols.{symbol.Bank}.{symbol.Name}.source");
        }
        var geometryByIndex = geometry?.ToDictionary(static reel => reel.RomReelIndex);
        var stripIndices = new HashSet<int>();
        foreach (var strip in table.Strips)
        {
            if (strip is null || string.IsNullOrWhiteSpace(strip.Bank) || strip.RomReelIndex < 0 || !stripIndices.Add(strip.RomReelIndex))
                throw new InvalidDataException("Strip reel indices must be unique and non-negative.");
            // Here SymbolCount is a plain int, and the symbol list must have exactly that many
            // entries.
            if (strip.SymbolCount <= 0 || strip.Symbols is null || strip.Symbols.Count != strip.SymbolCount)
                throw new InvalidDataException($"Strip {strip.RomReelIndex} must contain its declared symbolCount.");
            RequireSource(strip.Source, $"strips.strips.{strip.RomReelIndex}.source");
            ValidateNonNegative(strip.RestingStep, $"strips.strips.{strip.RomReelIndex}.restingStep");
            ValidateMinedStripEvidence(strip);
            foreach (var symbol in strip.Symbols)
                if (!symbols.Contains((strip.Bank, symbol))) throw new InvalidDataException($"Strip {strip.RomReelIndex} references undefined symbol '{strip.Bank}.{symbol}'.");
            // Both RestingStep values being null counts as agreement. If the reel rests at step 3
            // and the strip has none, null differs from 3 and the strip is rejected.
            if (geometryByIndex is not null
                && (!geometryByIndex.TryGetValue(strip.RomReelIndex, out var reel)
                    || reel.SymbolCount.Value != strip.SymbolCount
                    || reel.RestingStep?.Value != strip.RestingStep?.Value))
                throw new InvalidDataException($"Strip {strip.RomReelIndex} disagrees with the reel geometry.");
        }
    }

    private static void ValidateMinedStripEvidence(ProgramReelStripDefinition strip)
    {
        // The seven mined fields are collected into one array so that the all-absent and
        // any-absent tests can share a single list.
        var values = new object?[] { strip.StripTableAddress, strip.ReelDefinitionAddress, strip.StepsPerRevolution, strip.WidthTableAddress, strip.WidthTable, strip.RawMasks, strip.TrailingMasks };
        // An original naming record may omit mined tables. Once evidence appears, every part of the
        // contract must be present and internally consistent.
        if (values.All(static value => value is null)) return;
        // The || chain short-circuits, so the Count and indexer accesses run only once no value is
        // null. The widths must sum to the steps per revolution; for example, widths summing to 96
        // need StepsPerRevolution 96. Trailing masks must be either empty or exactly two, with the
        // first one matching the first or the last raw mask.
        var incomplete = values.Any(static value => value is null)
            || strip.StripTableAddress == 0 || strip.ReelDefinitionAddress == 0 || strip.WidthTableAddress == 0
            || strip.StepsPerRevolution is null or <= 0
            || strip.WidthTable.Count != strip.SymbolCount || strip.WidthTable.Any(static width => width <= 0)
            || strip.WidthTable.Sum() != strip.StepsPerRevolution
            || strip.RawMasks.Count != strip.SymbolCount || strip.RawMasks.Count == 0
            || strip.TrailingMasks.Count is not (0 or 2)
            || (strip.TrailingMasks.Count == 2
                && strip.TrailingMasks[0] != strip.RawMasks[0] && strip.TrailingMasks[0] != strip.RawMasks[^1])
            || strip.Source != FactSource.RomTable;
        if (incomplete) throw new InvalidDataException($"Strip {strip.RomReelIndex} has incomplete or inconsistent ROM mining evidence.");
    }
    private static void ValidateMoney(ProgramMoneyMap? money)
    {
        // Each money address is optional. When one is present, it must be non-zero and carry a
        // recognised source.
        if (money is null) return;
        ValidateAddress(money.StakeAddress, "money.stakeAddress");
        ValidateAddress(money.CreditAddress, "money.creditAddress");
        ValidateAddress(money.BankAddress, "money.bankAddress");
        ValidateAddress(money.DeviceErrorAddress, "money.deviceErrorAddress");
        ValidateAddress(money.PercentageKeyAddress, "money.percentageKeyAddress");
        ValidateAddress(money.AimPercentAddress, "money.aimPercentAddress");
    }
    private static void ValidateImageDigest(ProgramImageDigest? digest)
    {
        var battery = digest?.BatteryAddress;
        // Both a missing digest and a digest without a battery address skip the check.
        if (battery is null) return;
        ValidateAddress(battery, "imageDigest.batteryAddress");
        // The upper bound 0x1003FFEC plus 20 bytes is 0x10040000, so the highest allowed address
        // still leaves the full 20 bytes inside the range.
        if (battery.Value is < 0x10000000u or > 0x1003FFECu)
            throw new InvalidDataException("imageDigest.batteryAddress must leave room for 20 bytes in battery SRAM.");
    }

    private static void ValidateReelState(ProgramReelStateMap? reelState)
    {
        if (reelState is null) return;
        ValidateAddressList(reelState.SymbolIndexAddresses, "reelState.symbolIndexAddresses");
        ValidateAddressList(reelState.StepPositionAddresses, "reelState.stepPositionAddresses");
    }

    private static void ValidateAddressList(IReadOnlyList<ProgramFact<uint>>? addresses, string context)
    {
        if (addresses is null) return;
        // Exactly three addresses are required, in reel order.
        if (addresses.Count != 3)
            throw new InvalidDataException($"{context} must contain three addresses in reel order.");
        for (var index = 0; index < addresses.Count; index++)
        {
            // Null elements are checked explicitly because ValidateAddress treats null as absent
            // and would accept it silently.
            if (addresses[index] is null) throw new InvalidDataException($"{context}[{index}] must be an address fact.");
            ValidateAddress(addresses[index], $"{context}[{index}]");
        }
    }

    private static void ValidateOffers(ProgramOfferRamMap? offers)
    {
        // Only the nudge count address is checked in an offers map.
        if (offers is not null) ValidateAddress(offers.NudgeCountAddress, "offers.nudgeCountAddress");
    }

    private static void ValidateFeatures(ProgramFeatureMap? features)
    {
        // Only the master feature pointer address is checked in a features map.
        if (features is not null) ValidateAddress(features.MasterFeaturePointerAddress, "features.masterFeaturePointerAddress");
    }

    private static void ValidatePlugs(ProgramPlugSet? plugs)
    {
        if (plugs is null) return;
        // A percentage key of 16 or a stake key of 8 would fail here.
        if (plugs.PercentageKey is < 0 or > 15 || plugs.StakeKey is < 0 or > 7 || plugs.JackpotKey is < 0 or > 15)
            throw new InvalidDataException("plugs must hold percentage 0..15, stake 0..7 and jackpot 0..15.");
        // A plug set is rejected unless its note is present and not blank.
        if (string.IsNullOrWhiteSpace(plugs.Note)) throw new InvalidDataException("plugs.note must say how the set was established.");
    }

    private static void ValidateAddress(ProgramFact<uint>? fact, string context)
    {
        if (fact is null) return;
        // Zero is the only address value rejected. Any other uint passes, as long as its source is
        // recognised.
        if (fact.Value == 0) throw new InvalidDataException($"{context} cannot be address zero.");
        RequireSource(fact.Source, $"{context}.source");
    }

    private static void ValidatePositive(ProgramFact<int>? fact, string context)
    {
        // Unlike ValidateNonNegative, a missing fact fails here, so the field becomes mandatory.
        if (fact is null || fact.Value <= 0) throw new InvalidDataException($"{context} must be positive.");
        RequireSource(fact.Source, $"{context}.source");
    }

    private static void ValidateNonNegative(ProgramFact<int>? fact, string context)
    {
        // A missing fact is accepted. Only a present value below zero fails.
        if (fact is null) return;
        if (fact.Value < 0) throw new InvalidDataException($"{context} cannot be negative.");
        RequireSource(fact.Source, $"{context}.source");
    }

    private static void RequireSource(FactSource source, string context)
    {
        // Every provenance check in the record ends here, so adding a FactSource member widens
        // what every section accepts.
        if (!Enum.IsDefined(source)) throw new InvalidDataException($"{context} is not a recognised provenance.");
    }
}
