/*
 * The engine host's jobs, run through its own source linked from the app: a cabinet opened from a
 * hand-made S19 image starts on the host's thread and publishes what the image does. The image
 * writes its text ("HI" unless a test names another) to the VFD over the display's clock and data
 * lines, puts a marker in battery SRAM, sets a 20p stake and a credit in the PTP meter words, then
 * takes one stake off the credit after every delay, which the accounting counts as a game. Where a
 * test asks, the image also carries a station's community code, its seat strapped to the switches.
 */
using System.Text;
using Dalvidex.Core.Soak;
using Dalvidex.Core.State;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.Tests.App;
using Dalvidex.Tests.Core;
using Dalvidex.WinUI;
using Microsoft.Data.Sqlite;

namespace Dalvidex.Tests.Host;

[Collection(DataDirectoryCollection.Name)]
public sealed class EmulatorHostTests : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dalvidex-host-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousDataDirectory = Environment.GetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable);

    public EmulatorHostTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable, Path.Combine(_root, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable, _previousDataDirectory);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void TheHostStartsAndPublishesTheTextTheImageWrote()
    {
        // The image's community code finds its seat switches all off: the cabinet runs with no bank.
        using EmulatorHost host = StartHost(community: true);

        CabinetSnapshot snapshot = WaitFor(host, s => s.VfdText.StartsWith("HI", StringComparison.Ordinal));

        Assert.Equal(CabinetRunState.Booting, snapshot.State);
        Assert.True(snapshot.Instructions > 0);
        Assert.Contains("<AF>HI", snapshot.DisplayText, StringComparison.Ordinal);
    }

    [Fact]
    public void ABundleCarryingItsCardOpensAndBootsFromTheCardCache()
    {
        string rom = WriteRom("board");
        byte[] program = File.ReadAllBytes(rom);
        var manifest = new LayoutManifest
        {
            Id = "carried",
            Name = " ",
            Roms = [new RomBinding { Role = RomRole.Program, Path = "card/board.s19", CompactFlashPath = "card" }],
        };
        string bundle = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "bundles")).FullName, "carried.dalvidex");
        LayoutBundleWriter.WriteFile(
            new LayoutBundle(manifest, new() { ["card/board.s19"] = program, ["card/Standard/dram.s19"] = program }),
            bundle);

        CabinetProfile profile = CabinetProfileFactory.FromLayout(LayoutBundleReader.ReadManifestFile(bundle), bundle);
        // A layout with no name runs, and its logs are named after its file.
        Assert.Equal("carried", profile.Name);
        using var host = new EmulatorHost(profile, CabinetClaim.Take(profile.BatteryPath, profile.MachineStatePath));
        host.Start();

        string cache = Path.Combine(_root, "data", "card-cache");
        Assert.StartsWith(cache, profile.RomPath);
        Assert.Equal(Path.GetDirectoryName(profile.RomPath), profile.CompactFlashRoot);
        WaitFor(host, s => s.VfdText.StartsWith("HI", StringComparison.Ordinal));
        // A second open finds the cards already extracted.
        Assert.Equal(profile.RomPath, CabinetProfileFactory.FromLayout(LayoutBundleReader.ReadManifestFile(bundle), bundle).RomPath);
    }

    [Fact]
    public void ALinkedCabinetStepsItsMasterAndItsStationTogether()
    {
        var manifest = new LayoutManifest
        {
            Id = "linked",
            Name = "Linked",
            Roms =
            [
                new RomBinding { Role = RomRole.Program, Path = WriteRom("master", "HI") },
                new RomBinding { Role = RomRole.Sibling, Path = WriteRom("station", "ST"), Board = 1 },
            ],
        };
        CabinetProfile profile = CabinetProfileFactory.FromLayout(manifest, Path.Combine(_root, "linked.dalvidex"));
        // A master with a battery boots at once; one without is first run up to a power cycle.
        Directory.CreateDirectory(Path.GetDirectoryName(profile.BatteryPath)!);
        File.WriteAllBytes(profile.BatteryPath, new byte[16]);
        using var host = new EmulatorHost(profile, CabinetClaim.Take(profile.BatteryPath, profile.MachineStatePath));
        host.Start();

        WaitFor(host, s =>
            s.VfdText.StartsWith("HI", StringComparison.Ordinal) &&
            s.Boards is [{ Board: 1 } station] && station.VfdText.StartsWith("ST", StringComparison.Ordinal));
        Assert.Single(host.ClaimedStations);
        // Only the station plays on a linked cabinet: its games feed the totals.
        WaitFor(host, s => s.Totals.GamesPlayed >= 1 && s.Boards[0].Stats.GamesPlayed >= 1);

        // The composer and the roster name stations Player: with no master the first is the seated host.
        CabinetProfile grown = CabinetProfileFactory.FromLayout(
            LinkedCabinetRoster.AddStation(manifest with { Roms = [manifest.Roms[1] with { Role = RomRole.Player }] }),
            Path.Combine(_root, "grown.dalvidex"));
        Assert.Equal(2, grown.HostBoardSeat);
        Assert.Equal([2], grown.Stations.Select(station => station.Board));
    }

    [Fact]
    public void AnInputAndACoinReachTheBoard()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, s => s.Instructions > 0);

        host.SetInputState("start", true);
        host.InjectCoin(3);

        CabinetSnapshot snapshot = WaitFor(host, s => s.InputStates["start"] && s.CoinsAccepted + s.CoinsRejected == 1);
        Assert.False(snapshot.InputStates["collect"]);
    }

    [Fact]
    public void ASavedStateRestoredGivesBackTheSavedMachine()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, s => s.Stats.GamesPlayed >= 1);
        host.Paused = true;
        CabinetSnapshot saved = WaitFor(host, s => s.Paused);
        string path = Path.Combine(_root, "saved.state");

        host.RequestSaveState(path);
        WaitFor(host, _ => host.LastSnapshotResult is not null);
        Assert.StartsWith("Save state written", host.LastSnapshotResult);
        host.Paused = false;
        WaitFor(host, s => s.Stats.CreditPence < saved.Stats.CreditPence);
        host.Paused = true;
        WaitFor(host, s => s.Paused);
        host.RequestRestoreState(path);

        CabinetSnapshot restored = WaitFor(host, s => s.Cycles == saved.Cycles);
        Assert.StartsWith("Machine restored", host.LastSnapshotResult);
        Assert.Equal(saved.Stats.CreditPence, restored.Stats.CreditPence);
    }

    [Fact]
    public void ARewindGoesBackToItsGameAndAReleasedPointFails()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, _ => host.RewindFrames.Count >= 3);
        host.Paused = true;
        WaitFor(host, s => s.Paused);
        GameRewindFrame frame = host.RewindFrames[^1];

        host.RequestRewind(frame.Id);
        CabinetSnapshot snapshot = WaitFor(host, s => host.LastRewindResult is not null && s.Stats.CreditPence == frame.CreditPence);
        Assert.StartsWith($"Rewound to game {frame.GameNumber}:", host.LastRewindResult);
        // The frame rewound to is now the newest one retained.
        Assert.Equal(frame.Id, host.RewindFrames[0].Id);
        Assert.Equal(frame.BankPence, snapshot.Stats.BankPence);
        // Points taken after it are numbered on from it.
        host.Paused = false;
        WaitFor(host, _ => host.RewindFrames[0].Id != frame.Id);
        Assert.Equal(frame.GameNumber + 1, host.RewindFrames.Last(point => point.Id > frame.Id).GameNumber);

        host.RequestRewind(long.MaxValue);
        WaitFor(host, _ => host.LastRewindResult!.StartsWith("Rewind failed", StringComparison.Ordinal));
    }

    [Fact]
    public void ARamDumpWritesTheBatteryToItsFile()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, s => s.Stats.GamesPlayed >= 1);

        host.RequestRamDump();

        WaitFor(host, _ => host.LastRamDumpPath is not null);
        byte[] dump = File.ReadAllBytes(host.LastRamDumpPath!);
        Assert.Equal("MARK", Encoding.ASCII.GetString(dump, 0x100, 4));
    }

    [Fact]
    public void ABatteryRestoreRefusesAFileTheBatteryLoaderWouldRefuse()
    {
        using EmulatorHost host = StartHost();
        string notABattery = Path.Combine(_root, "not-a-battery.nvram");
        File.WriteAllBytes(notABattery, new byte[Dalvidex.Core.Memory.PlutoBus.BatterySramSize + 1]);

        host.RequestRestoreBattery(notABattery);

        WaitFor(host, _ => host.LastSnapshotResult is not null);
        Assert.StartsWith("Battery restore failed", host.LastSnapshotResult);
    }

    [Fact]
    public void AResetKeepsTheBatteryAndARamClearWipesIt()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, s => s.Stats.GamesPlayed >= 1);
        host.Paused = true;
        CabinetSnapshot running = WaitFor(host, s => s.Paused);

        host.RequestReset();
        WaitFor(host, s => s.Cycles < running.Cycles);
        Assert.Equal("MARK", Encoding.ASCII.GetString(File.ReadAllBytes(host.BatterySramPath), 0x100, 4));

        // The lifetime stats kept beside the battery go with it.
        string lifetime = CabinetLifetimeStatsStore.SidecarPath(host.BatterySramPath);
        File.WriteAllText(lifetime, "{}");
        host.RequestRamClear();
        // The battery goes before its sidecar, so both are awaited.
        WaitFor(host, _ => !File.Exists(host.BatterySramPath) && !File.Exists(lifetime));
    }

    [Fact]
    public void ClearingTheSessionStartsItsFiguresAgainWhileTheMachinePlaysOn()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, s => s.Stats.GamesPlayed >= 2);
        host.Paused = true;
        WaitFor(host, s => s.Paused);

        host.ClearSessionStats();

        CabinetSnapshot cleared = WaitFor(host, s => s.Stats.GamesPlayed == 0);
        Assert.Equal(0, cleared.Stats.StakedPence);
        host.Paused = false;
        WaitFor(host, s => s.Stats.GamesPlayed >= 1);

        // The activity log (written out once the host is closed) counts the games again from the
        // first, with no row for a game 0.
        host.Dispose();
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(_root, "data", "logs", "activity.db"));
        connection.Open();
        using SqliteCommand first = connection.CreateCommand();
        first.CommandText = "SELECT MIN(game_no) FROM games";
        Assert.Equal(1L, first.ExecuteScalar());
    }

    [Fact]
    public void APlugFitmentSetOnTheBenchIsWornFromTheBoardsNextPowerUp()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, _ => host.BoardFitments.Count == 1);
        Assert.Null(host.BoardFitments[0].Override);

        var fitment = new PlugFitmentOverride { StakeKey = 5, DilBits = 0b101 };
        host.SetFitmentOverride(EmulatorHost.MasterBoard, fitment);
        host.RequestReset();

        WaitFor(host, _ => host.BoardFitments[0].Override is not null);
        CabinetBoardFitment worn = host.BoardFitments[0];
        Assert.Equal(fitment, worn.Override);
        Assert.Equal(5, worn.Plugs.StakeKey);
        Assert.Equal(0b101, worn.Dils.ToBits());
    }

    [Fact]
    public void ABatteryHeldByAnotherClaimRunsTheCabinetOnAScratchCopy()
    {
        CabinetProfile profile = CabinetProfileFactory.FromRom(WriteRom("board"));
        Directory.CreateDirectory(Path.GetDirectoryName(profile.BatteryPath)!);
        byte[] shared = [1, 2, 3, 4];
        File.WriteAllBytes(profile.BatteryPath, shared);
        using BatteryLock? otherCabinet = BatteryLock.TryAcquire(profile.BatteryPath);
        Assert.NotNull(otherCabinet);

        CabinetClaim claim = CabinetClaim.Take(profile.BatteryPath, profile.MachineStatePath);
        string scratch = Path.GetDirectoryName(claim.BatteryPath)!;
        using (var host = new EmulatorHost(profile, claim))
        {
            host.Start();
            Assert.True(host.IsScratchSession);
            Assert.Equal(shared, File.ReadAllBytes(host.BatterySramPath));
            WaitFor(host, s => s.Stats.GamesPlayed >= 1);
        }

        // The copy went with the session; the battery the other cabinet holds was never written.
        Assert.False(Directory.Exists(scratch));
        Assert.Equal(shared, File.ReadAllBytes(profile.BatteryPath));
    }

    [Fact]
    public void TheActivityLogStoresEachGameOfTheMachine()
    {
        string name = "o'brien; drop table games";
        long games;
        string sha;
        using (EmulatorHost host = StartHost(name))
        {
            sha = host.Profile.RomSha256;
            games = WaitFor(host, s => s.Stats.GamesPlayed >= 3).Stats.GamesPlayed;
        }

        using var connection = new SqliteConnection("Data Source=" + Path.Combine(_root, "data", "logs", "activity.db"));
        connection.Open();
        using SqliteCommand sessions = connection.CreateCommand();
        sessions.CommandText = "SELECT layout_name, rom_sha256, is_scratch, games, staked_pence FROM sessions";
        using (SqliteDataReader reader = sessions.ExecuteReader())
        {
            Assert.True(reader.Read());
            Assert.Equal(name, reader.GetString(0));
            Assert.Equal(sha, reader.GetString(1));
            Assert.Equal(0, reader.GetInt32(2));
            Assert.True(reader.GetInt64(3) >= games);
            Assert.Equal(reader.GetInt64(3) * 20, reader.GetInt64(4));
        }

        using SqliteCommand rows = connection.CreateCommand();
        rows.CommandText = "SELECT game_no, stake_pence, credit_pence FROM games ORDER BY game_no";
        using SqliteDataReader game = rows.ExecuteReader();
        Assert.True(game.Read());
        Assert.Equal(1, game.GetInt32(0));
        Assert.Equal(20, game.GetInt32(1));
        Assert.Equal(Credit - 20, game.GetInt32(2));
    }

    [Fact]
    public void AutoplayStopsAtItsLimitCountingOnlyTheGamesOfThisActivation()
    {
        CabinetProfile profile = CabinetProfileFactory.FromRom(WriteRom("board", lamp: true));
        using var host = new EmulatorHost(profile, CabinetClaim.Take(profile.BatteryPath, profile.MachineStatePath));
        host.ConfigureAutoplayOptions(8, null, false);
        host.Start();
        WaitFor(host, s => s.BootComplete && s.Stats.GamesPlayed >= 2);

        host.Autoplay = true;

        WaitFor(host, _ => host.AutoplayStopNotice is not null);
        Assert.StartsWith("Autoplay stopped after 8 cabinet games this activation.|", host.AutoplayStopNotice);
    }

    [Fact]
    public void OnceTheHostShowsTheReboundBatteryNoSnapshotCarriesTheOldSession()
    {
        using EmulatorHost host = StartHost();
        WaitFor(host, s => s.Stats.GamesPlayed >= 2);
        host.Paused = true;
        WaitFor(host, s => s.Paused);
        CabinetProfile other = CabinetProfileFactory.FromRom(WriteRom("other", "OT"));
        CabinetClaim claim = CabinetClaim.Take(other.BatteryPath, other.MachineStatePath);

        host.RequestRebindScope(other, claim);

        // The stats panel attaches to the new battery as soon as the host shows it.
        DateTime deadline = DateTime.UtcNow + Patience;
        while (host.BatterySramPath != claim.BatteryPath)
        {
            Assert.True(DateTime.UtcNow < deadline);
        }
        Assert.True(host.TryGetSnapshot(out CabinetSnapshot snapshot));
        Assert.Equal(0, snapshot.Stats.GamesPlayed);
    }

    private const int Credit = 1_000_000;

    private EmulatorHost StartHost(string name = "board", bool community = false)
    {
        CabinetProfile profile = CabinetProfileFactory.FromRom(WriteRom(name, community: community));
        var host = new EmulatorHost(profile, CabinetClaim.Take(profile.BatteryPath, profile.MachineStatePath));
        host.Start();
        return host;
    }

    private static CabinetSnapshot WaitFor(EmulatorHost host, Func<CabinetSnapshot, bool> until)
    {
        DateTime deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            Assert.True(host.TryGetSnapshot(out CabinetSnapshot snapshot));
            Assert.Null(snapshot.ErrorMessage);
            if (until(snapshot))
            {
                return snapshot;
            }

            Assert.True(DateTime.UtcNow < deadline, "The host never published the awaited state; last: " + snapshot.BootGate);
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Writes the test program, showing <paramref name="text"/>, as <c>name.s19</c> beside the card it
    /// is built on (TestImages), so the ROM's folder is its CompactFlash root and its name the
    /// machine's.
    /// </summary>
    private string WriteRom(string name, string text = "HI", bool community = false, bool lamp = false)
    {
        var code = new List<ushort>
        {
            0x227C, 0x2000, 0x2D00,                 // movea.l #display clock,a1
            0x247C, 0x2000, 0x2D01,                 // movea.l #display data,a2
            0x7000, 0x7201,                         // moveq #0,d0; moveq #1,d1
        };
        foreach (byte value in (byte[])[0xAF, .. Encoding.ASCII.GetBytes(text)])
        {
            for (int bit = 7; bit >= 0; bit--)
            {
                // Clock low, data (the line is inverted), clock high.
                code.AddRange([0x1280, ((value >> bit) & 1) == 1 ? (ushort)0x1480 : (ushort)0x1481, 0x1281]);
            }
        }

        if (lamp)
        {
            code.AddRange([0x13C1, 0x2000, 0x0D80]);  // move.b d1,lamp byte 0: a lit lamp completes the boot
        }

        code.AddRange(
        [
            0x7414,                                 // moveq #20,d2
            0x267C, 0x6011, 0xCB10, 0x2682,         // stake word = d2
            0x287C, 0x6011, 0xCB14,                 // movea.l #credit word,a4
            0x28BC, Credit >> 16, Credit & 0xFFFF,  // move.l #Credit,(a4)
            0x2A7C, 0x1000, 0x0100,                 // movea.l #battery+0x100,a5
            0x2ABC, 0x4D41, 0x524B,                 // move.l #'MARK',(a5)
            0x263C, 0x0004, 0x0000,                 // loop: move.l #0x40000,d3
            0x5383, 0x66FC,                         // subq.l #1,d3; bne.s *-2
            0x9594, 0x60F2,                         // sub.l d2,(a4); bra.s loop
        ]);
        (_, string card) = new TestImages().Code(TestImages.Entry, [.. code])
            .Data(TestImages.Base + 0x100, community ? MiningCommunityTests.Station(MiningCommunityTests.DuartChannelA).Bytes[0x100..] : [])
            .Save(_root);
        string path = Path.Combine(card, name + ".s19");
        File.Copy(Path.Combine(card, "Standard", "dram.s19"), path);
        return path;
    }
}
