/*
 * The user's preferences, kept as one JSON object in settings.json under the data directory. Every
 * property has its default here, so a field missing from an older file, or a file that is missing
 * altogether, reads as the default. The object is written back whole after every change. Besides
 * plain options it remembers the window and desktop-machine placement, the dock widths, the
 * recent files, the arcade choices and the cabinet style last shown for each layout.
 */
using System.Text.Json;

namespace Dalvidex.WinUI;

/// <summary>
/// The persisted preferences of the main window and the host.
/// </summary>
public sealed class CabinetSettings
{
    /// <summary>How many recent files File, Open Recent and the Start page keep.</summary>
    public const int MaxRecentRoms = 10;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    // Window chrome.
    public bool ShowToolbar { get; set; } = true;
    public bool ShowSidePanel { get; set; } = true;
    public bool ShowStatsPanel { get; set; } = true;
    public bool AlwaysOnTop { get; set; }
    public bool StationOutlines { get; set; } = true;
    public bool KeepCabinetAspectRatio { get; set; } = true;
    public bool ShowDeveloperTools { get; set; }
    /// <summary>False until the user picks ShowDeveloperTools; until then it follows the build.</summary>
    public bool ShowDeveloperToolsConfigured { get; set; }

    // Window placement in device pixels; a width or height of zero means none is saved yet.
    public int WindowX { get; set; }
    public int WindowY { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximised { get; set; }
    public int DesktopMachineX { get; set; }
    public int DesktopMachineY { get; set; }
    public int DesktopMachineWidth { get; set; }
    public int DesktopMachineHeight { get; set; }
    /// <summary>Dock widths from the splitters; zero keeps the layout's own width.</summary>
    public int LeftDockWidth { get; set; }
    public int RightDockWidth { get; set; }
    public int StatsDockWidth { get; set; }

    // Editor.
    public bool SnapToGuides { get; set; } = true;
    public bool SnapToGrid { get; set; }
    public bool FitCanvasToContentOnSave { get; set; }
    /// <summary>Null means the default layouts folder.</summary>
    public string? LayoutsFolder { get; set; }
    /// <summary>The cabinet style last shown for each layout id; a layout shown in its base style has no entry.</summary>
    public Dictionary<string, Guid> ActiveSkins { get; set; } = new(StringComparer.Ordinal);

    // Sound.
    public bool SoundOnAtLoad { get; set; } = true;
    public int Volume { get; set; } = 100;
    public bool PlayMachineSounds { get; set; } = true;
    public int MachineSoundsVolume { get; set; } = 50;

    // Cabinet finish.
    public bool VisualEffects { get; set; } = true;
    public bool LampBloom { get; set; } = true;
    public int LampBloomStrength { get; set; } = 100;
    public bool DisplayGlow { get; set; } = true;
    public int DisplayGlowStrength { get; set; } = 25;
    public bool GlassReflection { get; set; }
    public int GlassReflectionStrength { get; set; } = 50;
    public bool ReelSettleBounce { get; set; }
    public int ReelSettleBounceAmount { get; set; } = 25;
    public int ReelStopFirmness { get; set; } = 70;

    // Autoplay.
    public bool PauseAutoplayDuringTopFeature { get; set; }
    public bool StopAutoplayAfterGames { get; set; }
    public int AutoplayGameLimit { get; set; } = 100;
    public bool StopAutoplayAtDrift { get; set; }
    public int AutoplayDriftLimitPounds { get; set; } = 25;
    public bool CollectBankOnlyAtZeroCredit { get; set; }
    /// <summary>Stations whose autoplay the user switched off while the rest ran.</summary>
    public List<int> AutoplayOffBoards { get; set; } = [];

    // Diagnostics and saves.
    public bool LogActivity { get; set; } = true;
    public bool RecordPlayStats { get; set; }
    public bool OpenRamDumpAfterExport { get; set; } = true;
    public bool SaveGameStateOnFinish { get; set; } = true;
    public LoggingSettings Logging { get; set; } = new();

    // Updates.
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public bool UsePublishedCorrections { get; set; } = true;
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }

    // Files and machines.
    /// <summary>Most recent first, at most MaxRecentRoms, no path twice (compared ignoring case).</summary>
    public List<string> RecentRoms { get; set; } = [];
    public LinkedSettings Linked { get; set; } = new();

    // Arcade.
    public int ArcadeColumns { get; set; }
    public int ArcadeRows { get; set; }
    /// <summary>"left", "centre" or "right", as ArcadeGrid.ParseAnchor reads it.</summary>
    public string? ArcadeAnchor { get; set; }
    public bool ArcadeAutoplay { get; set; }
    public bool ArcadeSound { get; set; }
    public bool ArcadeIncludeStats { get; set; }
    public bool ArcadeCloseLauncher { get; set; }
    public List<string> ArcadeMachines { get; set; } = [];

    /// <summary>Reads settings; a JSON null gives the defaults.</summary>
    public static CabinetSettings FromJson(string json)
        => JsonSerializer.Deserialize<CabinetSettings>(json, JsonOptions) ?? new CabinetSettings();

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Writes the whole object to <paramref name="path"/>, replacing the file in one step.</summary>
    public void Save(string path) => AtomicFile.WriteAllText(path, ToJson());

    /// <summary>The style remembered for a layout, or null for its base style.</summary>
    public Guid? ActiveSkinFor(string? layoutId)
        => !string.IsNullOrEmpty(layoutId) && ActiveSkins.TryGetValue(layoutId, out Guid skin) ? skin : null;

    /// <summary>Remembers the style shown for a layout; null forgets it, so the base style shows next time.</summary>
    public void RememberActiveSkin(string? layoutId, Guid? skinId)
    {
        if (string.IsNullOrEmpty(layoutId))
            return;
        if (skinId is { } id)
            ActiveSkins[layoutId] = id;
        else
            ActiveSkins.Remove(layoutId);
    }

    /// <summary>Puts a path first in the recent list, dropping its older entry and the oldest beyond the limit.</summary>
    public void AddRecentRom(string path)
    {
        RecentRoms.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
        RecentRoms.Insert(0, path);
        if (RecentRoms.Count > MaxRecentRoms)
            RecentRoms.RemoveRange(MaxRecentRoms, RecentRoms.Count - MaxRecentRoms);
    }
}

/// <summary>
/// Preferences for linked (several-station) cabinets.
/// </summary>
public sealed class LinkedSettings
{
    /// <summary>The station count last chosen, offered first next time; zero when none was chosen.</summary>
    public int StationCount { get; set; }
}
