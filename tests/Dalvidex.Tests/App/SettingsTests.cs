/*
 * Checks CabinetSettings in two tests. In the first, JSON holding only a few fields loads with
 * every other field at its default, then survives a Save and reread. In the second, the recent ROM
 * list puts the newest entry first, drops a case-insensitive duplicate and holds at its limit, and
 * passing null for a layout's skin clears it.
 */
using Dalvidex.WinUI;

namespace Dalvidex.Tests.App;

public sealed class SettingsTests
{
    [Fact]
    public void Older_file_reads_missing_fields_as_defaults_and_saves_back_whole()
    {
        // A file from before most options existed: only two plain fields and one logging channel.
        CabinetSettings settings = CabinetSettings.FromJson("""{ "volume": 40, "Logging": { "Sound": true } }""");

        // The lower-case "volume" key in the JSON still reaches Volume.
        Assert.Equal(40, settings.Volume);
        Assert.True(settings.Logging.Sound);
        // Missing fields are compared with a freshly built instance rather than literals, so these
        // checks follow whatever the defaults are.
        Assert.Equal(new LoggingSettings().RetentionDays, settings.Logging.RetentionDays);
        Assert.Equal(new CabinetSettings().ShowToolbar, settings.ShowToolbar);
        Assert.Empty(settings.RecentRoms);
        Assert.Null(settings.ActiveSkinFor("cabinet/one"));

        Guid skin = Guid.NewGuid();
        settings.RememberActiveSkin("cabinet/one", skin);
        settings.LastUpdateCheckUtc = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
        string folder = Directory.CreateTempSubdirectory("dalvidex-settings-").FullName;
        try
        {
            string path = Path.Combine(folder, "settings.json");
            settings.Save(path);
            // Reading back from the file text, not the object in memory, proves every field,
            // including the remembered skin, went through JSON.
            CabinetSettings reread = CabinetSettings.FromJson(File.ReadAllText(path));

            Assert.Equal(40, reread.Volume);
            Assert.True(reread.Logging.Sound);
            Assert.Equal(skin, reread.ActiveSkinFor("cabinet/one"));
            Assert.Equal(settings.LastUpdateCheckUtc, reread.LastUpdateCheckUtc);
            // The atomic write leaves only the settings file behind.
            Assert.Equal(["settings.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void Recent_list_puts_the_latest_first_once_and_keeps_the_limit()
    {
        var settings = new CabinetSettings();
        // Two entries over the limit push out game0 and game1, the oldest, while game5 stays in
        // the list.
        for (int i = 0; i < CabinetSettings.MaxRecentRoms + 2; i++)
            settings.AddRecentRom($@"C:\roms\game{i}.s19");

        // Re-adding game5 in different case moves it to the front in the new spelling and leaves
        // no second copy.
        settings.AddRecentRom(@"c:\ROMS\GAME5.S19");

        Assert.Equal(CabinetSettings.MaxRecentRoms, settings.RecentRoms.Count);
        Assert.Equal(@"c:\ROMS\GAME5.S19", settings.RecentRoms[0]);
        Assert.Single(settings.RecentRoms, path => path.Equals(@"C:\roms\game5.s19", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(@"C:\roms\game0.s19", settings.RecentRoms);

        settings.RememberActiveSkin("cabinet/one", Guid.NewGuid());
        // Passing null forgets the skin, so the lookup goes back to null.
        settings.RememberActiveSkin("cabinet/one", null);
        Assert.Null(settings.ActiveSkinFor("cabinet/one"));
    }
}
