/*
 * Checks the layout bundle format, a zip that holds manifest.json beside asset files, written by
 * LayoutBundleWriter and read by LayoutBundleReader. The tests cover a full round trip including
 * skins, the JSON shape of the manifest, and the refusal of manifests the reader cannot handle.
 * They also cover the hot-fix table correcting a layout as it is read, and asset files being
 * carried over from an earlier bundle. Each test instance gets its own temporary folder, which is
 * removed with everything in it on disposal.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Dalvidex.Core.Content;
using Dalvidex.Layout;

namespace Dalvidex.Tests.Layout;

/// <summary>
/// In the collection of every test that installs the process-wide hot-fix table, so that no
/// other install lands while a bundle here is read.
/// </summary>
[Collection(nameof(ContentHotfixTable))]
public sealed class LayoutBundleTests : IDisposable
{
    /// <summary>
    /// These bytes are stored as the backdrop asset, and the tests only compare them byte for byte
    /// after a round trip.
    /// </summary>
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 2, 128, 0, 0, 1, 224];

    private readonly string _folder = Directory.CreateTempSubdirectory("dalvidex-layout-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The fixture holds six elements of different kinds, with a photo anchor on the text label and
    /// a ROM binding with a path and digest.
    /// </summary>
    private static LayoutManifest Manifest(string id) => new()
    {
        Id = id,
        Name = "Test cabinet",
        CanvasWidth = 1280,
        CanvasHeight = 1024,
        Roms = [new RomBinding { Role = RomRole.Program, Path = "roms/game.bin", Sha256 = "AB12" }],
        Elements =
        [
            new BackgroundElement { Id = "bg", Width = 1280, Height = 1024, Image = "backdrop.png", Fit = ImageFit.Uniform },
            new LampElement { Id = "lamp", Lamp = "hold-1", Caption = "HOLD", Shape = LampShape.Round, X = 10, Y = 20, Width = 60, Height = 40, BloomRadius = 6 },
            new ButtonElement { Id = "start", Input = "start", Key = new KeyChord(83, 0), Width = 90, Height = 50 },
            new ReelWindowElement { Id = "reel", ReelIndex = 1, SymbolsInView = 2.5, ShowPayline = true },
            new TextLabelElement { Id = "text", Text = "Hello", Align = TextAlign.Right, PhotoAnchor = new PhotoAnchor { X = 1, Y = 2, Width = 3, Height = 4 } },
            new MoneyReadoutElement { Id = "bank", Source = MoneyReadoutSource.Bank, Board = 0 },
        ],
    };

    [Fact]
    public void A_bundle_written_and_read_back_is_the_same_layout()
    {
        var skinId = Guid.NewGuid();
        var manifest = Manifest("round-trip");
        var lamp = (LampElement)manifest.Elements[1];
        manifest = manifest with
        {
            Skins = [new CabinetSkin { Id = skinId, Name = "Night", Overrides = [CabinetSkinVisuals.Capture(lamp with { OnColour = "#102030" }, lamp.Id)] }],
        };
        var path = Path.Combine(_folder, "round.dalvidex");

        LayoutBundleWriter.WriteFile(new LayoutBundle(manifest, new() { ["backdrop.png"] = Png }), path);
        var read = LayoutBundleReader.ReadFile(path);

        Assert.Equal(manifest.Elements, read.Manifest.Elements);
        Assert.Equal(manifest.Roms, read.Manifest.Roms);
        Assert.Equal(Png, read.Assets["backdrop.png"]);
        var skin = Assert.Single(read.Manifest.Skins);
        Assert.Equal((skinId, "Night"), (skin.Id, skin.Name));
        // Override visuals are JSON nodes, so they are compared with JsonNode.DeepEquals rather
        // than Assert.Equal.
        Assert.True(JsonNode.DeepEquals(manifest.Skins[0].Overrides[0].Visuals, Assert.Single(skin.Overrides).Visuals));
        // The source manifest set no required features, yet the bundle read back lists both
        // features it uses, its skin and its photo anchor, in this order.
        Assert.Equal(["cabinet-skins", "photo-anchors"], read.Manifest.RequiredFeatures);
        // ReadManifestFile gives the same manifest name as the full read.
        Assert.Equal(manifest.Name, LayoutBundleReader.ReadManifestFile(path).Name);
        // No hot-fix correction is in force for this layout id, so the read reports none applied.
        Assert.False(read.Hotfix.Any);
    }

    [Fact]
    public void The_manifest_is_camel_case_with_a_kind_per_element_enums_by_name_and_unset_values_left_out()
    {
        var path = Path.Combine(_folder, "shape.dalvidex");
        LayoutBundleWriter.WriteFile(new LayoutBundle(Manifest("shape"), []), path);

        using var archive = ZipFile.OpenRead(path);
        using var stream = archive.GetEntry("manifest.json")!.Open();
        var root = JsonNode.Parse(stream)!.AsObject();
        // Index 5 is the money readout from Manifest.
        var bank = root["elements"]![5]!.AsObject();

        Assert.Equal(1, (int)root["schemaVersion"]!);
        Assert.Equal("Program", (string)root["roms"]![0]!["role"]!);
        // kind comes first. fontSize and align appear with values the fixture never set, while
        // board, which was set to 0, is left out.
        Assert.Equal(["kind", "source", "fontSize", "align", "id"], bank.Select(pair => pair.Key));
        Assert.Equal("MoneyReadout", (string)bank["kind"]!);
        Assert.Equal("Bank", (string)bank["source"]!);
    }

    [Theory]
    [InlineData("""{ "schemaVersion": 2, "id": "x", "name": "Future" }""", typeof(UnsupportedSchemaVersionException))]
    [InlineData("""{ "schemaVersion": 1, "id": "x", "name": "Future", "requiredFeatures": ["hologram"] }""", typeof(UnsupportedFeatureException))]
    [InlineData("""{ "id": "x", "elements": [{ "kind": "Hologram" }] }""", typeof(System.Text.Json.JsonException))]
    public void A_manifest_this_build_cannot_read_is_refused(string json, Type refusal)
    {
        var path = Path.Combine(_folder, "future.dalvidex");
        // The archive must be disposed before the reads, because a zip entry is only written out
        // when the archive closes.
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
        {
            writer.Write(json);
        }

        // The full read and the manifest-only read refuse with the same exception type.
        Assert.Throws(refusal, () => LayoutBundleReader.ReadFile(path));
        Assert.Throws(refusal, () => LayoutBundleReader.ReadManifestFile(path));
    }

    [Fact]
    public void A_file_without_a_manifest_is_invalid_data()
    {
        var path = Path.Combine(_folder, "empty.dalvidex");
        // This is a valid zip that holds no entries at all.
        ZipFile.Open(path, ZipArchiveMode.Create).Dispose();

        Assert.Throws<InvalidDataException>(() => LayoutBundleReader.ReadFile(path));
    }

    [Fact]
    public void The_hot_fix_table_in_the_layouts_folder_corrects_the_layout_as_it_is_read()
    {
        // The correction applies only where the layout id is hotfix-test and the name still reads
        // Test cabinet.
        File.WriteAllText(Path.Combine(_folder, ContentHotfixTable.FileName), """
            { "schema": 1, "layouts": { "hotfix-test": { "replace": [ { "path": "name", "was": "Test cabinet", "now": "Corrected" } ] } } }
            """);
        var path = Path.Combine(_folder, "fix.dalvidex");
        LayoutBundleWriter.WriteFile(new LayoutBundle(Manifest("hotfix-test"), []), path);

        // Install sets the table for the whole process, and the collection keeps other tests from
        // reading bundles while it is in place.
        ContentHotfixTable.Install(ContentHotfixTable.TryLoadFrom(_folder)!);
        try
        {
            var read = LayoutBundleReader.ReadFile(path);

            Assert.Equal("Corrected", read.Manifest.Name);
            Assert.Equal(1, read.Hotfix.Applied);
            Assert.NotNull(read.Hotfix.Fingerprint);
        }
        finally
        {
            // The empty table is restored even if an assertion fails, so later reads in the
            // collection are not corrected.
            ContentHotfixTable.Install(ContentHotfixTable.Empty);
        }
    }

    [Fact]
    public void Files_the_manifest_names_are_carried_over_from_the_claimed_bundle()
    {
        var original = Path.Combine(_folder, "original.dalvidex");
        var copy = Path.Combine(_folder, "copy.dalvidex");
        LayoutBundleWriter.WriteFile(new LayoutBundle(Manifest("carry"), new() { ["roms/game.bin"] = [1, 2, 3], ["unused.png"] = Png }), original);

        // The copy is written with no assets of its own and names the first bundle as a source;
        // the null entry in that list is accepted.
        LayoutBundleWriter.WriteFile(new LayoutBundle(Manifest("carry"), []), copy, claimedPaths: [original, null]);

        // Only roms/game.bin comes over. Nothing in the manifest names unused.png, and
        // backdrop.png, although named, was never in the original.
        Assert.Equal(["roms/game.bin"], LayoutBundleReader.ReadFile(copy).Assets.Keys);
        // No .partial file is left in the folder after the writes.
        Assert.Empty(Directory.GetFiles(_folder, "*.partial"));
    }
}
