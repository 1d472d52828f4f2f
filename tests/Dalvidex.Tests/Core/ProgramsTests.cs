using Dalvidex.Core.Devices;
using Dalvidex.Core.Programs;
using Dalvidex.Core.Reels;
using Dalvidex.Core.Soak;

namespace Dalvidex.Tests.Core;

public sealed class ProgramsTests
{
    private const string Ported = "AB0000000000000000000000000000000000000000000000000000000000CDEF";

    private static ProgramRecord Record() => new()
    {
        Sha256 = Ported,
        Title = "Ported return",
        Role = ProgramRole.CashInReturn,
        IdentitySource = FactSource.Manual,
        Money = new ProgramMoneyMap
        {
            StakeAddress = new ProgramFact<uint>(0x6010_0100, FactSource.Watched),
            CreditAddress = new ProgramFact<uint>(0x6010_0104, FactSource.Watched),
        },
        Offers = new ProgramOfferRamMap { NudgeCountAddress = new ProgramFact<uint>(0x6010_0200, FactSource.RomTable) },
        Plugs = new ProgramPlugSet { PercentageKey = 5, StakeKey = 3, JackpotKey = 10, Note = "watched accepting" },
        Notes = "hand-made",
    };

    [Fact]
    public void ARecordSurvivesJsonAndBack()
    {
        var json = ProgramRecordJson.Serialize(Record());
        var back = ProgramRecordJson.Deserialize(json);

        Assert.Contains("\"role\": \"cashInReturn\"", json);
        Assert.Equal((ProgramRole.CashInReturn, 0x6010_0104u, 10), (back.Role, back.Money!.CreditAddress.Value, back.Plugs!.JackpotKey));
        Assert.Equal(json, ProgramRecordJson.Serialize(back));
    }

    [Fact]
    public void TheMeterAndOfferMapsComeFromTheRecordThenTheBuiltInLayouts()
    {
        var folder = Directory.CreateTempSubdirectory("dalvidex-records-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "ported.json"), ProgramRecordJson.Serialize(Record()));
            File.WriteAllText(Path.Combine(folder, "bad.json"), """{ "sha256": 5 }""");
            var store = new ProgramRecordStore(folder, Path.Combine(folder, "shipped"));

            Assert.True(CabinetMeterMap.TryForImage(Ported, store, out var money, out var provenance));
            Assert.Equal((0x6010_0100u, (uint?)null, "the programme's own record"), (money.StakeAddress, money.BankAddress, provenance));
            Assert.Equal(0x6010_0200u, CabinetOfferRamMap.ForImage(Ported, store)?.NudgeCountAddress);
            Assert.Equal(0x6010_C734u, CabinetOfferRamMap.ForImage(CabinetPrograms.PTP, store)?.NudgeCountAddress);
            Assert.Equal(0x6010_C78Cu, CabinetOfferRamMap.ForImage(CabinetPrograms.DoubleDeckerStation, store)?.NudgeCountAddress);
            Assert.Null(CabinetOfferRamMap.ForImage(CabinetPrograms.NCP, store));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private const string Strips = """
        {
          "symbols": { "main": { "Cherry": { "kind": "win", "asset": "cherry" }, "Bar": { "kind": "win", "asset": "bar" } } },
          "programs": {
            "ptp": { "image": "D0DA4CFD92F4ABF58EAE73B26CCEC8517223E7A9B61DA1FA5F537885C2440E9E",
              "reels": { "left": { "symbols": "main", "symbolCount": 2, "romReelIndex": [0], "restingStep": 1, "strips": [["Cherry", "Bar"]] } } }
          },
          "fallback": "ptp"
        }
        """;

    [Fact]
    public void TheExporterMigratesEachBuiltInProgramAndRefusesAnyOther()
    {
        var exporter = new ProgramRecordExporter(ReelStripLibrary.Parse(Strips));

        var ptp = exporter.Export(CabinetPrograms.PTP);
        Assert.Equal(("PTP", ProgramRole.Single, 1), (ptp.Title, ptp.Role, ptp.Reels[0].RestingStep?.Value));
        Assert.Equal([FactSource.Watched, FactSource.Watched, FactSource.Watched, FactSource.RomTable, FactSource.RomTable, FactSource.RomTable],
            ptp.Reels.Select(reel => reel.SymbolCount.Source));
        Assert.Equal(0x6010_C734u, ptp.Offers?.NudgeCountAddress.Value);
        Assert.Null(ptp.Lamps);

        var master = exporter.Export(CabinetPrograms.DoubleDeckerMaster);
        Assert.Equal((ProgramRole.Master, 0x6010_9B30u), (master.Role, master.Features!.MasterFeaturePointerAddress.Value));
        var station = exporter.Export(CabinetPrograms.DoubleDeckerStation);
        Assert.Equal((ProgramRole.Station, true, null), (station.Role, station.Money is null, station.Strips));
        ProgramRecordValidation.Validate(station);

        Assert.Throws<ArgumentException>(() => exporter.Export(Ported));
    }
}
