/*
 * Holds the known facts about one ROM image and converts pieces of them into the cabinet catalogs
 * the emulator reads. Each adapter method is static and takes one part of a record. It returns a
 * fresh read-only view, so the methods share no state and can be called in any order. Lamps and
 * inputs are matched without regard to case, while reel banks and symbols are matched
 * case-sensitively. Strips is the only method that needs the whole record, because it stamps the
 * catalog with the image hash.
 */
using System.Collections.ObjectModel;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Programs.Mining;
using Dalvidex.Core.Reels;
using Dalvidex.Core.Soak;

namespace Dalvidex.Core.Programs;

public sealed record ProgramRecord
{
    public required string Sha256 { get; init; }
    public required string Title { get; init; }
    public required ProgramRole Role { get; init; }
    public FactSource IdentitySource { get; init; }
    public IReadOnlyList<ProgramLampDefinition> Lamps { get; init; }
    public IReadOnlyList<ProgramButtonDefinition> Buttons { get; init; }
    public IReadOnlyList<MinedTableCandidate> TableCandidates { get; init; }
    public ProgramFact<uint>? LiveLampTableAddress { get; init; }
    public ProgramLedTable? Leds { get; init; }
    public IReadOnlyList<ProgramReelDefinition> Reels { get; init; }
    public ProgramReelStripTable? Strips { get; init; }
    public ProgramReelStateMap? ReelState { get; init; }
    public ProgramMoneyMap? Money { get; init; }
    public ProgramImageDigest? ImageDigest { get; init; }
    public ProgramOfferRamMap? Offers { get; init; }
    public ProgramFeatureMap? Features { get; init; }
    public ProgramPlugSet? Plugs { get; init; }
    public ProgramCabinetFitment? Fitment { get; init; }
    public ProgramTradingObservation? Trading { get; init; }
    public string? Notes { get; init; }
}

internal static class ProgramRecordCatalogAdapter
{
    internal static IReadOnlyDictionary<string, CabinetLampDefinition> Lamps(
        IReadOnlyList<ProgramLampDefinition> lamps)
    {
        // Slugs are compared ignoring case, so two lamps whose slugs differ only by case make
        // ToDictionary throw ArgumentException.
        return new ReadOnlyDictionary<string, CabinetLampDefinition>(
            lamps.ToDictionary(
                lamp => lamp.Slug,
                lamp => new CabinetLampDefinition(
                    lamp.Slug,
                    lamp.DisplayName,
                    lamp.Selector),
                StringComparer.OrdinalIgnoreCase));
    }

    internal static IReadOnlyDictionary<string, CabinetInputDefinition> Inputs(
        IReadOnlyList<ProgramButtonDefinition> buttons)
    {
        // Copying into a new dictionary leaves the shared CabinetInputCatalog.Definitions
        // untouched, and every built-in input stays present even when no button maps to it.
        var inputs = new Dictionary<string, CabinetInputDefinition>(
            CabinetInputCatalog.Definitions,
            StringComparer.OrdinalIgnoreCase);
        foreach (var button in buttons)
        {
            // A button naming an input the built-in catalog lacks is skipped, so buttons never add
            // new inputs.
            if (!inputs.TryGetValue(button.Input, out var definition)) continue;
            // The with-expression keeps every other field of the built-in definition and replaces
            // only mask and scan row, both derived from the selector. If two buttons name the same
            // input, the later one wins.
            inputs[button.Input] = definition with
            {
                Mask = CabinetInputCatalog.MaskOf(button.Selector),
                ScanRow = CabinetInputCatalog.ScanRowOf(button.Selector)
            };
        }
        return new ReadOnlyDictionary<string, CabinetInputDefinition>(inputs);
    }

    /// <summary>
    /// ToArray takes a snapshot, so later changes to the table's digit list do not reach the
    /// returned list.
    /// </summary>
    internal static IReadOnlyList<CabinetLedDigit> Leds(ProgramLedTable table) =>
        Array.AsReadOnly(table.Digits.ToArray());

    /// <summary>
    /// Positions follow ascending RomReelIndex, not the index itself. For example, reels with
    /// indices 2, 0, 1 and counts 20, 22, 24 yield [22, 24, 20]. A reel with no SymbolCount makes
    /// .Value throw InvalidOperationException.
    /// </summary>
    internal static IReadOnlyList<int> ReelCounts(
        IReadOnlyList<ProgramReelDefinition> reels) =>
        Array.AsReadOnly(reels.OrderBy(reel => reel.RomReelIndex)
            .Select(reel => reel.SymbolCount!.Value).ToArray());

    /// <summary>
    /// Each unknown money fact becomes a null address rather than a default of zero.
    /// </summary>
    internal static CabinetMeterMap Money(ProgramMoneyMap money) => new()
    {
        StakeAddress = money.StakeAddress?.Value,
        CreditAddress = money.CreditAddress?.Value,
        BankAddress = money.BankAddress?.Value,
        DeviceErrorAddress = money.DeviceErrorAddress?.Value,
        PercentageKeyAddress = money.PercentageKeyAddress?.Value,
        AimPercentAddress = money.AimPercentAddress?.Value
    };

    /// <summary>
    /// Returns null instead of an empty map when no nudge-count address is known.
    /// </summary>
    internal static CabinetOfferRamMap? Offers(ProgramOfferRamMap offers)
        => offers.NudgeCountAddress is { } address
            ? new CabinetOfferRamMap { NudgeCountAddress = address.Value }
            : null;

    internal static uint? MasterFeaturePointer(ProgramFeatureMap features)
        => features.MasterFeaturePointerAddress?.Value;

    /// <summary>
    /// When either address list is absent, the matching array is passed as null.
    /// </summary>
    internal static RomReelAddresses ReelState(ProgramReelStateMap reelState) => new(
        reelState.SymbolIndexAddresses?.Select(address => address.Value).ToArray(),
        reelState.StepPositionAddresses?.Select(address => address.Value).ToArray());

    internal static ReelStripCatalog Strips(
        ProgramRecord record,
        ProgramReelStripTable table)
    {
        var banks = new Dictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>>(
            StringComparer.Ordinal);
        // Banks are grouped case-sensitively, unlike the lamp slugs.
        foreach (var bank in table.Symbols.GroupBy(
                     symbol => symbol.Bank,
                     StringComparer.Ordinal))
        {
            // A duplicated symbol name inside one bank throws; the same name in different banks is
            // allowed.
            var symbols = bank.ToDictionary(
                symbol => symbol.Name,
                symbol => new ReelSymbolDefinition(
                    symbol.Name,
                    symbol.Kind,
                    symbol.Asset,
                    symbol.Rank,
                    symbol.Value,
                    symbol.Note),
                StringComparer.Ordinal);
            banks.Add(bank.Key, new ReadOnlyDictionary<string, ReelSymbolDefinition>(symbols));
        }

        // Strips are keyed by ROM reel index, so two strips sharing an index throw. An unknown
        // resting step becomes null.
        var strips = table.Strips.ToDictionary(
            strip => strip.RomReelIndex,
            strip => new ReelStripDefinition(
                strip.Bank,
                strip.RomReelIndex,
                strip.SymbolCount,
                Array.AsReadOnly(strip.Symbols.ToArray()),
                strip.RestingStep?.Value));

        // The program name comes from the strip table, while the hash comes from the record.
        return new ReelStripCatalog(
            table.Program,
            record.Sha256,
            new ReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>>(banks),
            new ReadOnlyDictionary<int, ReelStripDefinition>(strips));
    }
}
