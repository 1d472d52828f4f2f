/*
 * Holds up to two groups of three per-reel addresses for an image and reads each reel's 16-bit
 * values through them from the simulation bus. ForImage takes the addresses from a stored program
 * record when that record has a reel-state mapping, and otherwise from a built-in table keyed by
 * image hash. It returns null when neither source yields an address group. The readers sign-extend
 * each word on every call and cache nothing.
 */
namespace Dalvidex.Core.Soak;

using Dalvidex.Core.Memory;
using Dalvidex.Core.Programs;

/// <summary>
/// Confirmed per-reel ROM addresses for one image: strip-global symbol indices and
/// physical step positions, each either three non-zero addresses or absent.
/// </summary>
public sealed class RomReelAddresses {
    /// <summary>Creates one address group set.</summary>
    /// <param name="symbolIndexAddresses">One non-zero address per reel, or <see langword="null"/>.</param>
    /// <param name="stepPositionAddresses">One non-zero address per reel, or <see langword="null"/>.</param>
    public RomReelAddresses(IReadOnlyList<uint>? symbolIndexAddresses, IReadOnlyList<uint>? stepPositionAddresses) {
        // Each group is validated on its own, so one may be present and the other null. Both null
        // is allowed here, but ForImage rejects it.
        SymbolIndexAddresses = CopyAndValidate(symbolIndexAddresses, nameof(symbolIndexAddresses));
        StepPositionAddresses = CopyAndValidate(stepPositionAddresses, nameof(stepPositionAddresses));
    }

    /// <summary>Per-reel symbol-index addresses in reel order, when present.</summary>
    public IReadOnlyList<uint>? SymbolIndexAddresses { get; }

    /// <summary>Per-reel step-position addresses in reel order, when present.</summary>
    public IReadOnlyList<uint>? StepPositionAddresses { get; }

    private static IReadOnlyList<uint>? CopyAndValidate(IReadOnlyList<uint>? addresses, string parameterName) {
        if (addresses is null) {
            return null;
        }
        // A group needs exactly the planner's three reels, with no zero address.
        if (addresses.Count != NudgePlanner.PaylineReelCount || addresses.Any(address => address == 0)) {
            throw new ArgumentException(
                "A ROM reel address group must contain three non-zero addresses in reel order.",
                parameterName);
        }

        // The copy keeps later changes to the caller's list out of the stored addresses.
        return Array.AsReadOnly(addresses.ToArray());
    }
}

/// <summary>
/// The ROM's own record of the three visible reels, read from the machine state a dump carries.
/// An image without confirmed addresses yields no state.
/// </summary>
public sealed class RomReelState {
    private readonly PlutoBus _bus;
    private readonly RomReelAddresses _addresses;

    /// <summary>
    /// Private, so instances come only from ForImage after its checks.
    /// </summary>
    private RomReelState(PlutoBus bus, RomReelAddresses addresses) {
        _bus = bus;
        _addresses = addresses;
    }

    /// <summary>
    /// Resolves the confirmed addresses for a loaded dump.
    /// </summary>
    /// <param name="bus">The mutable simulation bus the dump was loaded into.</param>
    /// <param name="imageSha256">The dump's declared hash.</param>
    /// <returns>The state, or <see langword="null"/> when this image has no confirmed addresses.</returns>
    public static RomReelState? ForImage(PlutoBus bus, string imageSha256) {
        // Uses the default program record store.
        return ForImage(bus, imageSha256, ProgramRecordStore.Default);
    }

    /// <summary>
    /// Resolves the confirmed addresses, preferring the reel-state mapping of a stored program record.
    /// </summary>
    public static RomReelState? ForImage(
        PlutoBus bus,
        string imageSha256,
        ProgramRecordStore store) {

        ArgumentNullException.ThrowIfNull(bus);
        ArgumentNullException.ThrowIfNull(store);

        // A stored record with a reel-state mapping replaces the built-in entry outright, and
        // whatever the adapter returns is used, even null. The built-in table is consulted only
        // when no such record exists.
        RomReelAddresses? selected = store.TryGet(imageSha256, out ProgramRecord? record)
            && record?.ReelState is { } mapping
            ? ProgramRecordCatalogAdapter.ReelState(mapping)
            : BuiltInAddressesForImage(imageSha256);

        // Either group being present is enough; a set with both groups null yields no state.
        return selected is { } confirmed && (confirmed.SymbolIndexAddresses ?? confirmed.StepPositionAddresses) is not null
            ? new RomReelState(bus, confirmed)
            : null;
    }

    /// <summary>Whether this image has confirmed rule-time symbol-index addresses.</summary>
    public bool HasSymbolIndexAddresses => _addresses.SymbolIndexAddresses is not null;

    /// <summary>Whether this image has confirmed physical step-position addresses.</summary>
    public bool HasStepPositionAddresses => _addresses.StepPositionAddresses is not null;

    /// <summary>Confirmed rule-time symbol-index addresses in reel order.</summary>
    public IReadOnlyList<uint>? SymbolIndexAddresses => _addresses.SymbolIndexAddresses;

    /// <summary>Confirmed physical step-position addresses in reel order.</summary>
    public IReadOnlyList<uint>? StepPositionAddresses => _addresses.StepPositionAddresses;

    /// <summary>One reel's strip-global symbol index, signed as the ROM stores it.</summary>
    /// <param name="reelIndex">Reel index, 0 left → 2 right.</param>
    public int SymbolIndex(int reelIndex) => ReadWord(
        (_addresses.SymbolIndexAddresses ?? throw new InvalidOperationException("This program has no symbol-index addresses."))[reelIndex]);

    /// <summary>One reel's physical step position, signed as the ROM stores it.</summary>
    /// <param name="reelIndex">Reel index, 0 left → 2 right.</param>
    public int StepPosition(int reelIndex) => ReadWord(
        (_addresses.StepPositionAddresses ?? throw new InvalidOperationException("This program has no step-position addresses."))[reelIndex]);

    /// <summary>The confirmed addresses of the known PTP dump.</summary>
    private static readonly RomReelAddresses PTPAddresses = new(
        symbolIndexAddresses: [0x6010_0D50, 0x6010_0D70, 0x6010_0D90],
        stepPositionAddresses: [0x6010_C308, 0x6010_C360, 0x6010_C350]);

    /// <summary>The confirmed addresses of the known DoubleDecker master dump.</summary>
    private static readonly RomReelAddresses DoubleDeckerMasterAddresses = new(
        symbolIndexAddresses: [0x6010_0D50, 0x6010_0D70, 0x6010_0D90],
        stepPositionAddresses: [0x6010_C308, 0x6010_C360, 0x6010_C350]);

    /// <summary>The confirmed addresses of the known DoubleDecker station dump.</summary>
    private static readonly RomReelAddresses DoubleDeckerStationAddresses = new(
        symbolIndexAddresses: [0x6010_0D50, 0x6010_0D70, 0x6010_0D90],
        stepPositionAddresses: [0x6010_C308, 0x6010_C360, 0x6010_C350]);

    /// <summary>Confirmed ROM addresses keyed by exact image hash (case-insensitive).</summary>
    private static readonly IReadOnlyDictionary<string, RomReelAddresses> BuiltInByImage =
        new Dictionary<string, RomReelAddresses>(StringComparer.OrdinalIgnoreCase) {
            ["D0DA4CFD92F4ABF58EAE73B26CCEC8517223E7A9B61DA1FA5F537885C2440E9E"] = PTPAddresses,
            ["9F067E61851E6F60669F61B95742F7830F7EB586049BCAB8CF02AAFFC631B4E4"] = DoubleDeckerMasterAddresses,
            ["8D88C559CED24C98581A509D2E9C1CE4104C59F52764894CC8CF42FE81EA76C5"] = DoubleDeckerStationAddresses,
        };

    /// <summary>Exact hash → addresses resolution with no side effects.</summary>
    internal static RomReelAddresses? BuiltInAddressesForImage(string? imageSha256) {
        // Null and empty hashes return null before the lookup, since a null key would make
        // TryGetValue throw. The table's case-insensitive comparer lets upper- or lower-case hex
        // match.
        if (imageSha256 is { Length: > 0 } && BuiltInByImage.TryGetValue(imageSha256, out RomReelAddresses? cached)) {
            return cached;
        }

        return null;
    }

    /// <summary>
    /// Sign-extends the 16-bit word, so 0xFFFE reads as -2. SymbolIndex and StepPosition throw
    /// InvalidOperationException when their group is absent, and the list indexer throws for a reel
    /// index outside 0 to 2.
    /// </summary>
    private int ReadWord(uint address) => unchecked((short)_bus.ReadWord(address));
}
