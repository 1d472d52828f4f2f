/*
 * Checks StartupPlan.TryOpen on five inputs. A loose ROM image opens a profile named after the
 * file, with no bundle and no welcome screen. A bundle finds its ROM relative to its own folder. A
 * file that is not a bundle, a bundle whose ROM is missing, and a file with an unknown extension
 * each fail with a "Could not open" reason. The two failed bundles are recorded in
 * load-failures.log under the data directory.
 */
using Dalvidex.Layout;
using Dalvidex.WinUI;

namespace Dalvidex.Tests.App;

[Collection(DataDirectoryCollection.Name)]
public sealed class StartupPlanTests
{
    [Fact]
    public void Opens_a_bundle_and_a_loose_rom_and_says_why_a_broken_file_will_not_open()
    {
        using var data = new TempDataDirectory();
        string folder = Directory.CreateDirectory(Path.Combine(data.Path, "machines")).FullName;
        string rom = Path.Combine(folder, "game.s19");
        File.WriteAllText(rom, "S00600004844521B\nS9030000FC\n");

        Assert.True(StartupPlan.TryOpen(rom, out StartupPlan? romPlan, out string? failure));
        Assert.Null(failure);
        Assert.Equal(rom, romPlan!.Profile.RomPath);
        Assert.Equal("game", romPlan.Profile.Name);
        Assert.Null(romPlan.Bundle);
        Assert.False(romPlan.ShowWelcome);

        // The bundle names its ROM relative to itself.
        string bundlePath = Path.Combine(folder, "club.dalvidex");
        // The bundle carries no assets, only a manifest naming game.s19.
        LayoutBundleWriter.WriteFile(new LayoutBundle(Manifest("game.s19"), new(StringComparer.OrdinalIgnoreCase)), bundlePath);
        Assert.True(StartupPlan.TryOpen(bundlePath, out StartupPlan? bundlePlan, out failure));
        Assert.Null(failure);
        Assert.Equal("Club", bundlePlan!.Bundle!.Manifest.Name);
        Assert.Equal(bundlePath, bundlePlan.BundlePath);
        // The relative game.s19 resolves beside the bundle, so it equals the ROM written above.
        Assert.Equal(rom, bundlePlan.Profile.RomPath);
        Assert.Equal(bundlePath, bundlePlan.Profile.LayoutPath);

        // A file that is no bundle, a bundle whose ROM is not there, and a file that is neither
        // a bundle nor an image each say why.
        string broken = Path.Combine(folder, "broken.dalvidex");
        File.WriteAllText(broken, "not a bundle");
        string orphan = Path.Combine(folder, "orphan.dalvidex");
        // This bundle names missing.s19, which is never created.
        LayoutBundleWriter.WriteFile(new LayoutBundle(Manifest("missing.s19"), new(StringComparer.OrdinalIgnoreCase)), orphan);
        string notes = Path.Combine(folder, "notes.txt");
        // Same text as the working ROM, so only the .txt extension keeps it from opening.
        File.WriteAllText(notes, "S00600004844521B\nS9030000FC\n");
        foreach (string path in new[] { broken, orphan, notes })
        {
            Assert.False(StartupPlan.TryOpen(path, out StartupPlan? none, out failure));
            Assert.Null(none);
            // Every failure starts with the file name, and a reason follows the colon.
            Assert.StartsWith($"Could not open {Path.GetFileName(path)}: ", failure);
        }
        string log = File.ReadAllText(Path.Combine(data.Path, "logs", "load-failures.log"));
        Assert.Contains(broken, log);
        Assert.Contains(orphan, log);
    }

    /// <summary>
    /// A minimal manifest: an 800 by 600 canvas and a single program ROM at the given path.
    /// </summary>
    private static LayoutManifest Manifest(string romPath) => new()
    {
        Id = "test/club",
        Name = "Club",
        CanvasWidth = 800,
        CanvasHeight = 600,
        Roms = [new RomBinding { Role = RomRole.Program, Path = romPath }],
    };
}
