using Dalvidex.Core.Devices;
using Dalvidex.Core.Reels;
using Dalvidex.Core.Soak;

namespace Dalvidex.Core.Programs;

// The explicit, one-way migration out of the pre-record ownership model. The
// built-in constants and strip catalogue are the source being migrated; after
// this exporter runs, the emitted record file is the only authority a user edit
// needs to update.
public sealed class ProgramRecordExporter
{
    private readonly ReelStripLibrary _reelStrips;

    public ProgramRecordExporter()
        : this(LoadBuiltInReelStrips())
    {
    }

    public ProgramRecordExporter(ReelStripLibrary reelStrips)
    {
        _reelStrips = reelStrips ?? throw new ArgumentNullException(nameof(reelStrips));
    }

    // Export only an image whose identity, family shape and ownership are already
    // proven. Unknown or user-owned images have no source of truth to migrate.
    public ProgramRecord Export(string imageSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageSha256);
        (string sha, string title, ProgramRole role) = Identity(imageSha256);
        // A catalogue can legitimately be absent. The record is still migrated;
        // its reel rows remain independent while no published strip table is
        // borrowed from another family.
        ProgramReelStripTable? strips = _reelStrips.BuiltInIsCatalogued(sha)
            ? ExportStrips(_reelStrips.BuiltInForImage(sha)) : null;
        return new ProgramRecord
        {
            Sha256 = sha,
            Title = title,
            Role = role,
            IdentitySource = FactSource.BuiltIn,
            Lamps = ExportLamps(sha),
            Leds = ExportLeds(sha),
            Reels = ExportReels(sha, strips),
            Strips = strips,
            ReelState = ExportReelState(sha),
            Money = ExportMoney(sha),
            Offers = ExportOffers(sha),
            Features = ExportFeatures(sha),
            Notes = "Exported from DALVIDEX's pre-record built-in catalogues."
        };
    }

    // The data-layer classifier deliberately admits only an exact catalogue SHA;
    // it does not accept a hostile cabinet-supplied string as a promotion.
    private static (string Sha256, string Title, ProgramRole Role) Identity(string imageSha256)
    {
        if (CabinetPrograms.Is(imageSha256, CabinetPrograms.PTP))
        {
            return (CabinetPrograms.PTP, "PTP", ProgramRole.Single);
        }

        if (CabinetPrograms.Is(imageSha256, CabinetPrograms.DoubleDeckerMaster))
        {
            return (CabinetPrograms.DoubleDeckerMaster, "PT Double Decker Master",
                ProgramRole.Master);
        }

        if (CabinetPrograms.Is(imageSha256, CabinetPrograms.DoubleDeckerStation))
        {
            return (CabinetPrograms.DoubleDeckerStation, "PT Double Decker Station",
                ProgramRole.Station);
        }

        throw new ArgumentException(
            $"Image '{imageSha256}' has no built-in program catalogue to export.", nameof(imageSha256));
    }

    // Use the best trusted source for each row rather than a blanket family
    // guess, so the PT master is not given an unverified generic-family table.
    private static IReadOnlyList<ProgramLampDefinition>? ExportLamps(string imageSha256)
    {
        if (CabinetPrograms.Is(imageSha256, CabinetPrograms.PTP))
        {
            // The PT table has not been independently decoded yet. Preserve that
            // uncertainty rather than silently applying the generic grouping.
            return null;
        }

        return CabinetLampCatalog.BuiltInForImage(imageSha256).Values
            .Select(lamp => new ProgramLampDefinition(lamp.Name, lamp.DisplayName,
                lamp.Selector, FactSource.RomTable))
            .ToArray();
    }

    // The watched LED panels are not an independent ROM source fact, so
    // labelling the whole table RomTable would be too strong.
    private static ProgramLedTable? ExportLeds(string imageSha256)
    {
        IReadOnlyList<CabinetLedDigit>? digits = CabinetLedCatalog.BuiltInForImage(imageSha256);
        return digits is null
            ? null
            : new ProgramLedTable(digits.ToArray(), FactSource.Watched);
    }

    private static IReadOnlyList<ProgramReelDefinition> ExportReels(
        string imageSha256, ProgramReelStripTable? strips)
    {
        Dictionary<int, ProgramFact<int>>? restingSteps = strips?.Strips
            .ToDictionary(strip => strip.RomReelIndex, strip => strip.RestingStep);
        IReadOnlyList<int> catalogue = CabinetReelCatalog.BuiltInForImage(imageSha256);
        List<ProgramReelDefinition> reels = new(catalogue.Count);
        for (int index = 0; index < catalogue.Count; index++)
        {
            // On PT the reels from the fourth on are a transcription derived
            // from the registers, not a whole-cabinet hardware observation, so
            // they must not be imported under the watched source label.
            FactSource source = CabinetPrograms.Is(imageSha256, CabinetPrograms.PTP)
                && index >= 3 ? FactSource.RomTable : FactSource.Watched;
            // A strip table owns the resting step; a missing strip leaves it absent.
            ProgramFact<int>? restingStep = null;
            restingSteps?.TryGetValue(index, out restingStep);
            reels.Add(new ProgramReelDefinition(index, new ProgramFact<int>(
                catalogue[index], source, true), restingStep));
        }

        return reels.AsReadOnly();
    }

    // Strip rows were observed rather than transcribed from the programme, so
    // they do not get the same RomTable label as the generic catalogue.
    private static ProgramReelStripTable? ExportStrips(ReelStripCatalog catalog)
    {
        HashSet<string> usedBanks = catalog.Reels.Select(reel => reel.Bank).ToHashSet(StringComparer.Ordinal);
        ProgramReelSymbolDefinition[] symbols = catalog.SymbolsByBank
            .Where(bank => usedBanks.Contains(bank.Key))
            .SelectMany(bank => bank.Value.Values.Select(symbol => new ProgramReelSymbolDefinition(
                bank.Key, symbol.Name, symbol.Kind, symbol.Asset, symbol.Rank, symbol.Value, symbol.Note,
                FactSource.Manual)))
            .ToArray();
        ProgramReelStripDefinition[] strips = catalog.Reels.Select(reel => new ProgramReelStripDefinition(
            Bank: reel.Bank,
            RomReelIndex: reel.RomReelIndex,
            SymbolCount: reel.SymbolCount,
            Symbols: reel.Symbols.ToArray(),
            Source: FactSource.Watched,
            RestingStep: reel.RestingStep is null ? null : new ProgramFact<int>(
                reel.RestingStep.Value, FactSource.Watched, true))).ToArray();
        return new ProgramReelStripTable(catalog.Program, symbols, strips);
    }

    private static ProgramMoneyMap? ExportMoney(string imageSha256)
    {
        if (CabinetPrograms.Is(imageSha256, CabinetPrograms.DoubleDeckerStation))
        {
            return null;
        }

        CabinetMeterMap map = CabinetMeterMap.BuiltInForImage(imageSha256);
        return new ProgramMoneyMap
        {
            StakeAddress = Address(map.StakeAddress, FactSource.Watched),
            CreditAddress = Address(map.CreditAddress, FactSource.Watched),
            BankAddress = Address(map.BankAddress, FactSource.Watched),
            DeviceErrorAddress = Address(map.DeviceErrorAddress, FactSource.Watched),
            PercentageKeyAddress = Address(map.PercentageKeyAddress, FactSource.RomTable),
            AimPercentAddress = Address(map.AimPercentAddress, FactSource.RomTable)
        };
    }

    private static ProgramReelStateMap? ExportReelState(string imageSha256)
    {
        RomReelAddresses? catalogue = RomReelState.BuiltInAddressesForImage(imageSha256);
        return catalogue is null ? null : new ProgramReelStateMap
        {
            SymbolIndexAddresses = catalogue.SymbolIndexAddresses?
                .Select(address => new ProgramFact<uint>(address, FactSource.Watched, true)).ToArray(),
            StepPositionAddresses = catalogue.StepPositionAddresses?
                .Select(address => new ProgramFact<uint>(address, FactSource.Watched, true)).ToArray()
        };
    }

    // The generic offer map knows only the stable nudge counter, so no shared
    // busy address is published as record truth.
    private static ProgramOfferRamMap? ExportOffers(string imageSha256)
    {
        CabinetOfferRamMap? offers = CabinetOfferRamMap.BuiltInForImage(imageSha256);
        return offers is null ? null : new ProgramOfferRamMap
        {
            NudgeCountAddress = new ProgramFact<uint>(offers.NudgeCountAddress,
                FactSource.RomTable, true)
        };
    }

    private static ProgramFeatureMap? ExportFeatures(string imageSha256)
    {
        uint? feature = CabinetFeatureCatalog.BuiltInMasterFeaturePointer(imageSha256);
        return feature is null ? null : new ProgramFeatureMap
        {
            MasterFeaturePointerAddress = new ProgramFact<uint>(feature.Value,
                FactSource.Watched, true)
        };
    }

    private static ProgramFact<uint>? Address(uint? address, FactSource source) =>
        address is null ? null : new ProgramFact<uint>(address.Value, source, true);

    private static ReelStripLibrary LoadBuiltInReelStrips()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, "Assets", "Reels", "reel-strips.json");
        if (File.Exists(beside))
        {
            return ReelStripLibrary.Load(beside);
        }

        string? root = RepositoryRoot();
        if (root is not null)
        {
            string repository = Path.Combine(root, "assets", "reels", "reel-strips.json");
            if (File.Exists(repository))
            {
                return ReelStripLibrary.Load(repository);
            }
        }

        throw new FileNotFoundException(
            "DALVIDEX's built-in reel-strip catalogue could not be found.", beside);
    }

    private static string? RepositoryRoot()
    {
        string[] starts = [AppContext.BaseDirectory, Environment.CurrentDirectory];
        foreach (string start in starts)
        {
            DirectoryInfo? directory = new(Path.GetFullPath(start));
            while (directory is not null)
            {
                if (File.Exists(Path.Combine(directory.FullName, "DALVIDEX.slnx")))
                {
                    return directory.FullName;
                }

                directory = directory.Parent;
            }
        }

        return null;
    }
}
