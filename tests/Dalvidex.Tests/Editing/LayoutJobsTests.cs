/*
 * Covers editing jobs that build or reshape whole layouts. These are scaffolding a new layout from
 * a program's inputs, coins, lamps, reels and LED digits, and composing a linked cabinet that then
 * gains and loses stations. They also include importing an image, fitting the canvas and pruning
 * assets, importing a skin's pictures, and the coin tray's settling simulation. Only the image
 * test touches disk, for its source files in a temporary folder.
 */
using Dalvidex.Core.Devices;
using Dalvidex.Core.Programs;
using Dalvidex.Editing;
using Dalvidex.Editing.Payout;
using Dalvidex.Layout;

namespace Dalvidex.Tests.Editing;

public sealed class LayoutJobsTests
{
    [Fact]
    public void A_new_layout_is_scaffolded_from_a_program_record()
    {
        var record = new ProgramRecord
        {
            Sha256 = "00",
            Title = "Test",
            Role = ProgramRole.Single,
            Lamps = [new ProgramLampDefinition("hold-1", "Hold 1", 0x0101, FactSource.RomTable), new ProgramLampDefinition("start", "Start", 0x0102, FactSource.RomTable)],
            Leds = new ProgramLedTable([.. Enumerable.Repeat(new CabinetLedDigit(0, 0), 8)], FactSource.BuiltIn),
        };

        // Three reel indices give three reel windows, and the eight LED digits are spread over two
        // amount displays.
        var elements = LayoutScaffold.Build(
            1000, 800, [new ScaffoldInput("start", "START")], [new ScaffoldCoin(1, "£1")],
            [.. record.Lamps.Select(lamp => new ScaffoldLamp(lamp.Slug, lamp.DisplayName))], [0, 1, 2], record.Leds!.Digits.Count);

        Assert.Equal(
            ["Background", "Readout", "Amount display", "Amount display", "Reel window", "Reel window", "Reel window", "Coin slot", "Button", "Lamp", "Lamp"],
            elements.Select(ElementDescription.Kind));
        // Scaffolded ids come from fixed keys, so the second reel window's id is ElementId.FromKey
        // of scaffold:reel:1.
        Assert.Equal(ElementId.FromKey("scaffold:reel:1"), elements[5].Id);
        // The second amount display starts at digit 4 of the eight.
        Assert.Equal(4, ((LedDisplayElement)elements[3]).DigitOffset);
        var placed = elements.Skip(1).Select(ElementBounds.Of).ToList();
        // Apart from the background, every element lies within 24 units of both sides of the
        // 1000-wide canvas. Each box intersects only itself, so its count is 1.
        Assert.All(placed, box => Assert.True(box.X >= 24 && box.Right <= 976));
        Assert.DoesNotContain(placed, box => placed.Count(other => other.Intersects(box)) > 1);
    }

    [Fact]
    public void A_linked_cabinet_is_composed_then_gains_and_loses_a_station_within_its_limits()
    {
        var station = new LayoutManifest
        {
            Id = "station",
            Name = "Station",
            CanvasWidth = 230,
            CanvasHeight = 300,
            Roms = [new RomBinding { Role = RomRole.Program, Path = "roms/station.s19" }],
            Elements = [new ReelWindowElement { Id = "reel", X = 10, Y = 20, Width = 200, Height = 250 }],
            Skins = [new CabinetSkin { Id = Guid.NewGuid(), Name = "Gold", Overrides = [new SkinElementOverride { ElementId = "reel", Visuals = new() { ["hideInViewMode"] = true } }] }],
        };

        // With no master, the two stations become Player ROMs on boards 1 and 2, each carrying the
        // given hash.
        var linked = LinkedCabinetComposer.Compose(station, master: null, masterRom: null, "AB12", stations: 2);
        var seats = linked.Elements.OfType<ReelWindowElement>().ToList();
        Assert.Equal([(RomRole.Player, 1, "AB12"), (RomRole.Player, 2, "AB12")], linked.Roms.Select(rom => (rom.Role, rom.Board, rom.Sha256)));
        Assert.Equal([1, 2], seats.Select(seat => seat.Board));
        Assert.Equal(220, seats[1].X - seats[0].X);
        // The station's one skin override is repeated for every seat, each aimed at that seat's
        // own reel window id.
        Assert.Equal(seats.Select(seat => seat.Id), linked.Skins[0].Overrides.Select(item => item.ElementId));

        // AddStation gives board 3 a seat another 220 along, widens the canvas to hold it and
        // extends the skin overrides to it.
        var grown = LinkedCabinetRoster.AddStation(linked);
        var added = grown.Elements.Single(element => element.Board == 3);
        Assert.Equal([1, 2, 3], grown.Roms.Select(rom => rom.Board));
        Assert.Equal(seats[1].X + 220, added.X);
        Assert.True(grown.CanvasWidth >= added.X + added.Width);
        Assert.Contains(grown.Skins[0].Overrides, item => item.ElementId == added.Id);

        // Removing the station just added gives back the same element ids and two overrides.
        var shrunk = LinkedCabinetRoster.RemoveStation(grown, 3);
        Assert.Equal(linked.Elements.Select(element => element.Id), shrunk.Elements.Select(element => element.Id));
        Assert.Equal(2, shrunk.Skins[0].Overrides.Count);
        // Board 0 is no station, so that is an argument error. Taking away the last remaining
        // station is an invalid operation. A manifest whose only ROM is a Program ROM cannot be
        // grown.
        Assert.Throws<ArgumentException>(() => LinkedCabinetRoster.RemoveStation(shrunk, 0));
        Assert.Throws<InvalidOperationException>(() => LinkedCabinetRoster.RemoveStation(LinkedCabinetRoster.RemoveStation(shrunk, 2), 1));
        Assert.Throws<InvalidDataException>(() => LinkedCabinetRoster.AddStation(station));
    }

    [Fact]
    public void An_imported_image_joins_the_assets_and_a_save_fits_the_canvas_and_prunes_unused_ones()
    {
        var folder = Directory.CreateTempSubdirectory("dalvidex-editing-").FullName;
        try
        {
            // Only a PNG signature and the start of an IHDR chunk. fake.png lacks the signature,
            // and notes.txt has the right bytes but not a .png name.
            byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 2, 128, 0, 0, 1, 224];
            File.WriteAllBytes(Path.Combine(folder, "art.png"), png);
            File.WriteAllBytes(Path.Combine(folder, "fake.png"), [1, 2, 3]);
            File.WriteAllBytes(Path.Combine(folder, "notes.txt"), png);
            // Keys are case-insensitive; old.png is used by nothing, and reels/bell.png sits under
            // the folder the reel theme will name.
            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { ["old.png"] = [9], ["reels/bell.png"] = [8] };

            Assert.True(ImageAssetImporter.TryAdd(Path.Combine(folder, "art.png"), assets, out var assetPath, out var error));
            // An accepted import is stored under its file name and reports no error.
            Assert.Equal(("art.png", null), (assetPath, error));
            Assert.False(ImageAssetImporter.TryAdd(Path.Combine(folder, "fake.png"), assets, out _, out error));
            Assert.Contains("fake.png", error);
            Assert.False(ImageAssetImporter.TryAdd(Path.Combine(folder, "notes.txt"), assets, out _, out _));

            var model = new LayoutEditModel(new LayoutManifest { CanvasWidth = 100, CanvasHeight = 100 });
            model.Add(new StaticImageElement { Id = "art", Image = assetPath, X = 10, Y = 10, Width = 150, Height = 120 });
            model.SetReelTheme("bell", "reels");
            // The art reaches x 160 and y 130 (10 plus 150, 10 plus 120), past the 100 by 100
            // canvas, so the fit grows the canvas to those edges.
            var manifest = CanvasContentFit.Apply(model.ToManifest());
            // art.png is kept for the image and reels/bell.png through the bell theme, while
            // old.png is counted as pruned. The test expects assets still to hold all three
            // afterwards.
            var kept = AssetPruner.Prune(manifest, assets, out var pruned);

            Assert.Equal((160d, 130d), (manifest.CanvasWidth, manifest.CanvasHeight));
            Assert.Equal(["art.png", "reels/bell.png"], kept.Keys.Order());
            Assert.Equal((1, 3), (pruned, assets.Count));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void An_imported_skin_brings_the_lit_and_glass_pictures_with_it()
    {
        var sourceAssets = new Dictionary<string, byte[]> { ["donor/dark.png"] = [1], ["donor/lit.png"] = [2], ["donor/glass.png"] = [3] };
        var targetAssets = new Dictionary<string, byte[]>();

        // Target elements are matched to source ones by Name, since their ids differ, and the
        // dark, lit and glass pictures are copied over.
        var overrides = SkinImport.MatchVisuals(
            [new LampElement { Id = "a", Name = "Hold", Image = "donor/dark.png", LitImage = "donor/lit.png" }, new GlassOverlayElement { Id = "b", Name = "Glass", Image = "donor/glass.png" }],
            [new LampElement { Id = "t1", Name = "Hold" }, new GlassOverlayElement { Id = "t2", Name = "Glass" }],
            sourceAssets, targetAssets, out _);

        Assert.Equal(["dark.png", "lit.png", "glass.png"], new[] { overrides[0].Visuals!["image"], overrides[0].Visuals!["litImage"], overrides[1].Visuals!["image"] }.Select(path => path!.GetValue<string>()));
        // The copied pictures lose their donor/ folder, both in the override paths and as target
        // asset keys.
        Assert.Equal(["dark.png", "glass.png", "lit.png"], targetAssets.Keys.Order());
    }

    [Fact]
    public void Paid_out_coins_settle_inside_the_tray_and_clear_only_once_settled()
    {
        // The tray is 220 wide and 115 high.
        var pile = new CoinPile(220, 115, 0, seed: 7);
        pile.Drop(12);
        // Coins still falling cannot be cleared.
        Assert.False(pile.TryClear());
        // Up to 600 frames of 1/60 s, ten simulated seconds, for the pile to settle.
        for (var frame = 0; frame < 600 && !pile.IsSettled; frame++)
        {
            pile.Advance(1 / 60d);
        }

        var radius = pile.CoinDiameter / 2;
        Assert.True(pile.IsSettled);
        Assert.Equal(12, pile.Coins.Count);
        // Each coin's centre stays at least a radius inside the tray walls, with 0.01 of slack
        // everywhere but the y = 0 edge.
        Assert.All(pile.Coins, coin => Assert.True(
            coin.X >= radius - 0.01 && coin.X <= 220 - radius + 0.01 && coin.Y >= radius && coin.Y <= 115 - radius + 0.01));
        // No two centres are closer than 0.9 of a diameter, so settled coins overlap by at most a
        // tenth of one.
        Assert.All(pile.Coins, coin => Assert.All(pile.Coins.Where(other => other != coin), other =>
            Assert.True(Math.Sqrt(Math.Pow(coin.X - other.X, 2) + Math.Pow(coin.Y - other.Y, 2)) > pile.CoinDiameter * 0.9)));
        // Once settled, a further Advance returns 0, after which TryClear succeeds and leaves the
        // pile empty.
        Assert.Equal(0, pile.Advance(1 / 60d));
        Assert.True(pile.TryClear());
        Assert.Empty(pile.Coins);
    }
}
