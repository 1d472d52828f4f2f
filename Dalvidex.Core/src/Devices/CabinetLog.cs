/*
 * Describes the cabinet lamps as named entries in a lamp matrix and picks which lamp table applies
 * to a program image. Each definition packs its matrix row and column into one selector, and the
 * row, column and bit mask are derived from it. There are two built-in tables: one for the
 * double-decker station image and one for every other image. A stored program record with lamp
 * data overrides both, and keys are matched without regard to case.
 */
using System.Collections.ObjectModel;
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Devices;

/// <summary>
/// Selector layout: bits 0-4 give the column and bits 5-8 give the row; both properties ignore any
/// bits above 8.
/// </summary>
public sealed record CabinetLampDefinition(string Name, string DisplayName, ushort Selector)
{
    /// <summary>
    /// Example: 0x166 &amp; 0x1E0 is 0x160, which shifted right by 5 gives row 11; the four-bit
    /// mask limits rows to 0-15.
    /// </summary>
    public int MatrixRow => (Selector & 0x1E0) >> 5;
    /// <summary>
    /// Five bits, so columns run 0-31; 0x166 gives column 6.
    /// </summary>
    public int MatrixColumn => Selector & 0x1F;
    /// <summary>
    /// One bit per column within a 32-bit row word; column 6 gives 0x40, and column 31 sets the top
    /// bit.
    /// </summary>
    public uint Mask => 1u << MatrixColumn;
}

public static class CabinetLampCatalog
{
    /// <summary>
    /// Used for every image except the double-decker station. The indexer initializer overwrites on
    /// a repeated key rather than throwing, so a duplicated name would silently keep only its last
    /// entry. Display names need not be unique: the three astra lamps all show ASTRA.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CabinetLampDefinition> Lamps =
        new ReadOnlyDictionary<string, CabinetLampDefinition>(new Dictionary<string, CabinetLampDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["start"] = Lamp("start", "START", 0x166),
            ["autoplay"] = Lamp("autoplay", "AUTO", 0x165),
            ["transfer"] = Lamp("transfer", "TRANSFER", 0x164),
            ["hold-3"] = Lamp("hold-3", "HOLD 3", 0x163),
            ["hold-2"] = Lamp("hold-2", "HOLD 2", 0x162),
            ["hold-1"] = Lamp("hold-1", "HOLD 1", 0x161),
            ["cancel"] = Lamp("cancel", "CANCEL", 0x160),
            ["r1-bot"] = Lamp("r1-bot", "R1 BOT", 0x000),
            ["r2-bot"] = Lamp("r2-bot", "R2 BOT", 0x001),
            ["r3-bot"] = Lamp("r3-bot", "R3 BOT", 0x002),
            ["r1-mid"] = Lamp("r1-mid", "R1 MID", 0x020),
            ["r2-mid"] = Lamp("r2-mid", "R2 MID", 0x021),
            ["r3-mid"] = Lamp("r3-mid", "R3 MID", 0x022),
            ["r1-top"] = Lamp("r1-top", "R1 TOP", 0x040),
            ["r2-top"] = Lamp("r2-top", "R2 TOP", 0x041),
            ["r3-top"] = Lamp("r3-top", "R3 TOP", 0x042),
            ["nudge-now"] = Lamp("nudge-now", "NUDGE NOW", 0x100),
            ["nudge-1"] = Lamp("nudge-1", "NUDGE 1", 0x101),
            ["nudge-2"] = Lamp("nudge-2", "NUDGE 2", 0x102),
            ["nudge-3"] = Lamp("nudge-3", "NUDGE 3", 0x103),
            ["astra-logo"] = Lamp("astra-logo", "ASTRALOGO", 0x107),
            ["cross-1"] = Lamp("cross-1", "CROSS1", 0x0E2),
            ["cross-2"] = Lamp("cross-2", "CROSS2", 0x0E3),
            ["cross-3"] = Lamp("cross-3", "CROSS3", 0x0E4),
            ["cross-value-1"] = Lamp("cross-value-1", "CROSSVAL1", 0x0E0),
            ["cross-value-2"] = Lamp("cross-value-2", "CROSSVAL2", 0x0E1),
            ["astra-1"] = Lamp("astra-1", "ASTRA", 0x0E7),
            ["astra-2"] = Lamp("astra-2", "ASTRA", 0x0E8),
            ["astra-3"] = Lamp("astra-3", "ASTRA", 0x0E9),
            ["astra-value-1"] = Lamp("astra-value-1", "ASTRAVAL1", 0x0E5),
            ["astra-value-2"] = Lamp("astra-value-2", "ASTRAVAL2", 0x0E6),
            ["jackpot-1"] = Lamp("jackpot-1", "JPOT1", 0x0EC),
            ["jackpot-2"] = Lamp("jackpot-2", "JPOT2", 0x0ED),
            ["jackpot-3"] = Lamp("jackpot-3", "JPOT3", 0x0EE),
            ["jackpot-value-1"] = Lamp("jackpot-value-1", "JPOT VAL1", 0x0EA),
            ["jackpot-value-2"] = Lamp("jackpot-value-2", "JPOT VAL2", 0x0EB),
            ["call-attendant"] = Lamp("call-attendant", "CALL ATT", 0x104)
        });

    /// <summary>
    /// In this table the panel buttons sit in row 15 (0x1E0-0x1E7, columns 0-7) rather than row 11.
    /// It has its own set of feature lamps, with single cross and jackpot value lamps in place of
    /// the main table's pairs.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CabinetLampDefinition> StationLamps =
        new ReadOnlyDictionary<string, CabinetLampDefinition>(new Dictionary<string, CabinetLampDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["start"] = Lamp("start", "START", 0x1E6),
            ["autoplay"] = Lamp("autoplay", "AUTO", 0x1E5),
            ["transfer"] = Lamp("transfer", "TRANSFER", 0x1E4),
            ["hold-3"] = Lamp("hold-3", "HOLD 3", 0x1E3),
            ["hold-2"] = Lamp("hold-2", "HOLD 2", 0x1E2),
            ["hold-1"] = Lamp("hold-1", "HOLD 1", 0x1E1),
            ["cancel"] = Lamp("cancel", "CANCEL", 0x1E0),
            ["ddecker"] = Lamp("ddecker", "DDECKER", 0x1E7),
            ["r1-bot"] = Lamp("r1-bot", "R1 BOT", 0x000),
            ["r2-bot"] = Lamp("r2-bot", "R2 BOT", 0x001),
            ["r3-bot"] = Lamp("r3-bot", "R3 BOT", 0x002),
            ["r1-mid"] = Lamp("r1-mid", "R1 MID", 0x020),
            ["r2-mid"] = Lamp("r2-mid", "R2 MID", 0x021),
            ["r3-mid"] = Lamp("r3-mid", "R3 MID", 0x022),
            ["r1-top"] = Lamp("r1-top", "R1 TOP", 0x040),
            ["r2-top"] = Lamp("r2-top", "R2 TOP", 0x041),
            ["r3-top"] = Lamp("r3-top", "R3 TOP", 0x042),
            ["nudge-now"] = Lamp("nudge-now", "NUDGE NOW", 0x06C),
            ["nudge-1"] = Lamp("nudge-1", "NUDGE 1", 0x06D),
            ["nudge-2"] = Lamp("nudge-2", "NUDGE 2", 0x06E),
            ["nudge-3"] = Lamp("nudge-3", "NUDGE 3", 0x06F),
            ["topdeck-a"] = Lamp("topdeck-a", "TOPDECK A", 0x0A3),
            ["topdeck-b"] = Lamp("topdeck-b", "TOPDECK B", 0x0A4),
            ["stake-a"] = Lamp("stake-a", "STAKE A", 0x0A6),
            ["stake-b"] = Lamp("stake-b", "STAKE B", 0x0A7),
            ["percent"] = Lamp("percent", "PERCENT", 0x0A5),
            ["astra-logo"] = Lamp("astra-logo", "ASTRALOGO", 0x0A0),
            ["cross-1"] = Lamp("cross-1", "CROSS1", 0x061),
            ["cross-2"] = Lamp("cross-2", "CROSS2", 0x062),
            ["cross-3"] = Lamp("cross-3", "CROSS3", 0x063),
            ["cross-value"] = Lamp("cross-value", "CROSS VAL", 0x060),
            ["bar-1"] = Lamp("bar-1", "BAR 1", 0x065),
            ["bar-2"] = Lamp("bar-2", "BAR 2", 0x066),
            ["bar-3"] = Lamp("bar-3", "BAR 3", 0x067),
            ["bar-value"] = Lamp("bar-value", "BAR VALUE", 0x064),
            ["jackpot-1"] = Lamp("jackpot-1", "JPOT1", 0x069),
            ["jackpot-2"] = Lamp("jackpot-2", "JPOT2", 0x06A),
            ["jackpot-3"] = Lamp("jackpot-3", "JPOT3", 0x06B),
            ["jackpot-value"] = Lamp("jackpot-value", "JPOT VAL", 0x068),
            ["tower-1"] = Lamp("tower-1", "TOWER 1", 0x0A8),
            ["tower-2"] = Lamp("tower-2", "TOWER 2", 0x0A9),
            ["tower-3"] = Lamp("tower-3", "TOWER 3", 0x0AA),
            ["coin-mech"] = Lamp("coin-mech", "COIN MECH", 0x0A2),
            ["call-attendant"] = Lamp("call-attendant", "CALL ATT", 0x0A1)
        });

    /// <summary>
    /// Both tables are exposed directly, so callers can read a specific layout without going
    /// through an image lookup.
    /// </summary>
    public static IReadOnlyDictionary<string, CabinetLampDefinition> Definitions => Lamps;
    public static IReadOnlyDictionary<string, CabinetLampDefinition> DoubleDeckerStation => StationLamps;
    private const string DoubleDeckerStationImageSha256 = CabinetPrograms.DoubleDeckerStation;

    public static IReadOnlyDictionary<string, CabinetLampDefinition> ForImage(string imageSha256) =>
        ForImage(imageSha256, ProgramRecordStore.Default);

    public static IReadOnlyDictionary<string, CabinetLampDefinition> ForImage(
        string imageSha256,
        ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Only a found, non-null record with a non-null lamp list is adapted; a missing record, or
        // one without lamps, uses the built-in choice.
        return store.TryGet(imageSha256, out ProgramRecord? record) &&
               record?.Lamps is { } lamps
                ? ProgramRecordCatalogAdapter.Lamps(lamps)
                : BuiltInForImage(imageSha256);
    }

    /// <summary>
    /// Compares ordinally and ignores case, so a null or unknown hash selects the main table; only
    /// the station hash selects the station table.
    /// </summary>
    internal static IReadOnlyDictionary<string, CabinetLampDefinition> BuiltInForImage(string imageSha256) =>
        string.Equals(imageSha256, DoubleDeckerStationImageSha256, StringComparison.OrdinalIgnoreCase)
            ? StationLamps
            : Lamps;

    /// <summary>
    /// Callers pass the dictionary key as the name, which keeps each definition's Name equal to its
    /// key.
    /// </summary>
    private static CabinetLampDefinition Lamp(string name, string displayName, ushort selector) =>
        new(name, displayName, selector);
}
