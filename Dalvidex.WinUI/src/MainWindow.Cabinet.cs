/*
 * Keeps the user's preferences in one CabinetSettings object and pushes them onto the menus, the
 * simulator host and the cabinet view. The object is read from JSON once through LoadSettings,
 * applied at startup by RegisterSettings, and written back in full after every change. Each setter
 * follows the same pattern: store the value in _settings, apply it to the live object it controls,
 * then call SaveSettings. The same store also keeps the window placement and the cabinet style
 * chosen for each layout, and it drives the style menu, the style combo box and the property dock
 * header. In arcade chromeless mode the settings are read but never written.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Text;
using Dalvidex.Core;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Control = Microsoft.UI.Xaml.Controls.Control;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    // ---------- Preferences ----------

    private void RegisterSettings()
    {
        // Applies every stored preference to the UI and the host in one pass, so _settings must
        // already hold the loaded values. Window placement is restored last, after the layout and
        // toolbars have been applied.
        MenuShowToolbar.IsChecked = _settings.ShowToolbar;
        ApplyToolbarVisibility();
        MenuSidePanel.IsChecked = _settings.ShowSidePanel;
        ApplyBodyLayout();
        MenuAlwaysOnTop.IsChecked = _settings.AlwaysOnTop;
        ApplyAlwaysOnTop();
        MenuStationOutlines.IsChecked = _settings.StationOutlines;
        // Start from what was last used.
        _snapToGuides = _settings.SnapToGuides;
        SnapToGuidesToggle.IsChecked = _snapToGuides;
        _snapToGrid = _settings.SnapToGrid;
        SnapToGridToggle.IsChecked = _snapToGrid;
        RegisterDockSplitters();
        // The developer-tools default has to be decided before the menu visibility is applied, or
        // a first run would show the stored flag instead of the default derived from the checkout.
        ApplyDeveloperToolsDefault();
        ApplyDeveloperToolsVisibility();
        LogManager.Initialise(_settings.Logging);
        UpdateLoggingMenuIndicator();
        ApplySoundSettings();
        ApplyVisualSettings();
        ApplyAutoplaySettings();
        ApplyDiagnosticsSettings();
        ApplySaveGameStateSetting();
        RebuildOpenRecentMenu();
        RestoreWindowPlacement();
    }

    /// <summary>
    /// Returns defaults when there is no settings file. Any exception from reading or parsing the
    /// file also gives defaults, so a corrupt file can never stop the app from starting.
    /// </summary>
    private static CabinetSettings LoadSettings()
    {
        try
        {
            string path = DalvidexStorage.SettingsPath;
            return File.Exists(path) ? CabinetSettings.FromJson(File.ReadAllText(path)) : new CabinetSettings();
        }
        catch
        {
            return new CabinetSettings();
        }
    }

    private void SaveSettings()
    {
        // Every setter below ends here, so in chromeless mode a change still takes effect live but
        // is gone at the next start.
        if (_arcadeChromeless) return; // frozen read-only cabinet: settings are read, never written
        try
        {
            AtomicFile.WriteAllText(DalvidexStorage.SettingsPath, _settings.ToJson());
        }
        catch
        {
            // Settings are a convenience; never let a disk error break the app.
        }
    }

    private void ApplySoundSettings()
    {
        SoundToggle.IsChecked = _settings.SoundOnAtLoad;
        MenuSound.IsChecked = _settings.SoundOnAtLoad;
        // Muting follows SoundOnAtLoad only at this point; SetSoundOnAtLoad does not touch
        // _host.Muted, so changing that option affects the next launch only.
        _host.Muted = !_settings.SoundOnAtLoad;
        _host.Volume = _settings.Volume;
        _host.MachineSoundsEnabled = _settings.PlayMachineSounds;
        _host.MachineSoundsVolume = _settings.MachineSoundsVolume;
    }

    private void ApplyAutoplaySettings()
    {
        _host.PauseAutoplayDuringTopFeature = _settings.PauseAutoplayDuringTopFeature;
        // Passing null turns a stop condition off. Both limits are raised to at least 1, and the
        // drift limit goes from pounds to cents through a long multiply, so a stored 25 becomes
        // 2500 and a stored 0 becomes 100. An unclamped value read from the file cannot overflow
        // this way.
        _host.ConfigureAutoplayOptions(
            _settings.StopAutoplayAfterGames ? Math.Max(1, _settings.AutoplayGameLimit) : null,
            _settings.StopAutoplayAtDrift ? Math.Max(1, _settings.AutoplayDriftLimitPounds) * 100L : null,
            _settings.CollectBankOnlyAtZeroCredit);
        _host.RestoreAutoplayOffBoards(_settings.AutoplayOffBoards);
        var boards = new List<int>();
        // Board numbers are listed in ascending order with duplicates kept. The menu is rebuilt
        // every time, so after any autoplay setter it matches the stations in the current profile.
        boards.AddRange(_host.Profile.Stations.OrderBy(station => station.Board).Select(station => station.Board));
        RebuildStationAutoplayMenu(boards);
    }

    internal void SetPauseAutoplayDuringTopFeature(bool pause)
    {
        _settings.PauseAutoplayDuringTopFeature = pause;
        _host.PauseAutoplayDuringTopFeature = pause;
        SaveSettings();
    }

    internal bool PauseAutoplayDuringTopFeature => _settings.PauseAutoplayDuringTopFeature;

    // Optional automatic Autoplay stopping. Each condition can be enabled independently.
    internal bool StopAutoplayAfterGames => _settings.StopAutoplayAfterGames;
    /// <summary>
    /// Reports the same lower bound of 1 that ApplyAutoplaySettings sends to the host, even when
    /// the file holds 0 or a negative number.
    /// </summary>
    internal int AutoplayGameLimit => Math.Max(1, _settings.AutoplayGameLimit);
    internal void SetStopAutoplayAfterGames(bool enabled)
    { _settings.StopAutoplayAfterGames = enabled; ApplyAutoplaySettings(); SaveSettings(); }
    internal void SetAutoplayGameLimit(int games)
    { _settings.AutoplayGameLimit = Math.Clamp(games, 1, 1_000_000); ApplyAutoplaySettings(); SaveSettings(); }
    internal bool StopAutoplayAtDrift => _settings.StopAutoplayAtDrift;
    // The simulator works in cents internally; expose a player-friendly £ threshold.
    internal int AutoplayDriftLimitPounds => Math.Max(1, _settings.AutoplayDriftLimitPounds);
    internal void SetStopAutoplayAtDrift(bool enabled)
    { _settings.StopAutoplayAtDrift = enabled; ApplyAutoplaySettings(); SaveSettings(); }
    internal void SetAutoplayDriftLimitPounds(int pounds)
    { _settings.AutoplayDriftLimitPounds = Math.Clamp(pounds, 1, 1_000_000); ApplyAutoplaySettings(); SaveSettings(); }
    internal bool CollectBankOnlyAtZeroCredit => _settings.CollectBankOnlyAtZeroCredit;
    internal void SetCollectBankOnlyAtZeroCredit(bool enabled)
    { _settings.CollectBankOnlyAtZeroCredit = enabled; ApplyAutoplaySettings(); SaveSettings(); }
    internal IReadOnlyList<int> AutoplayStations
    {
        get
        {
            // Builds a new list on every read, in the same board order as the station autoplay
            // menu.
            var boards = new List<int>();
            boards.AddRange(_host.Profile.Stations.OrderBy(station => station.Board).Select(station => station.Board));
            return boards;
        }
    }
    /// <summary>
    /// A station counts as on only while autoplay as a whole is also running.
    /// </summary>
    internal bool IsStationAutoplayOn(int board) => _host.Autoplay && _host.IsAutoplayOn(board);


    internal void SetPlayMachineSounds(bool play)
    {
        _settings.PlayMachineSounds = play;
        _host.MachineSoundsEnabled = play;
        SaveSettings();
    }

    internal bool PlayMachineSounds => _settings.PlayMachineSounds;

    internal void SetMachineSoundsVolume(int volume)
    {
        // The host receives the clamped value, so a request of 150 is stored and applied as 100.
        _settings.MachineSoundsVolume = Math.Clamp(volume, 0, 100);
        _host.MachineSoundsVolume = _settings.MachineSoundsVolume;
        SaveSettings();
    }

    internal int MachineSoundsVolume => _settings.MachineSoundsVolume;

    internal void SetVolume(int volume)
    {
        _settings.Volume = Math.Clamp(volume, 0, 100);
        _host.Volume = _settings.Volume;
        SaveSettings();
    }

    internal int Volume => _settings.Volume;

    internal void SetSoundOnAtLoad(bool on)
    {
        // Only stored; the current mute state stays as it is until the next launch.
        _settings.SoundOnAtLoad = on;
        SaveSettings();
    }

    internal bool SoundOnAtLoad => _settings.SoundOnAtLoad;

    // ---------- Appearance: station chrome, emulated cabinet finish and quality controls ----------

    private void ApplyVisualSettings()
    {
        Cabinet.StationOutlines = _settings.StationOutlines;
        ApplyVisualEffectSettings();
    }

    private void ApplyVisualEffectSettings()
    {
        // The strength values are passed exactly as stored, while the getters below clamp what
        // they report to 0..100.
        Cabinet.ConfigureVisualEffects(
            _settings.VisualEffects,
            _settings.LampBloom,
            _settings.LampBloomStrength,
            _settings.DisplayGlow,
            _settings.DisplayGlowStrength,
            _settings.GlassReflection,
            _settings.GlassReflectionStrength,
            _settings.ReelSettleBounce,
            _settings.ReelSettleBounceAmount,
            _settings.ReelStopFirmness);
    }

    /// <summary>
    /// Single path for the visual setters: change the value, re-apply outlines and effects
    /// together, then save.
    /// </summary>
    private void ChangeVisualSettings(Action<CabinetSettings> change)
    {
        change(_settings);
        ApplyVisualSettings();
        SaveSettings();
    }

    internal bool VisualEffects => _settings.VisualEffects;
    internal bool LampBloom => _settings.LampBloom;
    internal int LampBloomStrength => Math.Clamp(_settings.LampBloomStrength, 0, 100);
    internal bool DisplayGlow => _settings.DisplayGlow;
    internal int DisplayGlowStrength => Math.Clamp(_settings.DisplayGlowStrength, 0, 100);
    internal bool GlassReflection => _settings.GlassReflection;
    internal int GlassReflectionStrength => Math.Clamp(_settings.GlassReflectionStrength, 0, 100);
    internal bool ReelSettleBounce => _settings.ReelSettleBounce;
    internal int ReelSettleBounceAmount => Math.Clamp(_settings.ReelSettleBounceAmount, 0, 100);
    internal int ReelStopFirmness => Math.Clamp(_settings.ReelStopFirmness, 0, 100);

    internal void SetVisualEffects(bool on) => ChangeVisualSettings(settings => settings.VisualEffects = on);
    internal void SetLampBloom(bool on) => ChangeVisualSettings(settings => settings.LampBloom = on);
    internal void SetLampBloomStrength(int strength) => ChangeVisualSettings(settings => settings.LampBloomStrength = Math.Clamp(strength, 0, 100));
    internal void SetDisplayGlow(bool on) => ChangeVisualSettings(settings => settings.DisplayGlow = on);
    internal void SetDisplayGlowStrength(int strength) => ChangeVisualSettings(settings => settings.DisplayGlowStrength = Math.Clamp(strength, 0, 100));
    internal void SetGlassReflection(bool on) => ChangeVisualSettings(settings => settings.GlassReflection = on);
    internal void SetGlassReflectionStrength(int strength) => ChangeVisualSettings(settings => settings.GlassReflectionStrength = Math.Clamp(strength, 0, 100));
    internal void SetReelSettleBounce(bool on) => ChangeVisualSettings(settings => settings.ReelSettleBounce = on);
    internal void SetReelSettleBounceAmount(int amount) => ChangeVisualSettings(settings => settings.ReelSettleBounceAmount = Math.Clamp(amount, 0, 100));
    internal void SetReelStopFirmness(int firmness) => ChangeVisualSettings(settings => settings.ReelStopFirmness = Math.Clamp(firmness, 0, 100));
    internal bool StationOutlines => _settings.StationOutlines;

    internal void SetStationOutlines(bool on)
    {
        // Besides the view, this also updates the menu check, so a change made elsewhere keeps the
        // menu in step.
        _settings.StationOutlines = on;
        Cabinet.StationOutlines = on;
        MenuStationOutlines.IsChecked = on;
        SaveSettings();
    }

    /// <summary>Push the diagnostics toggles onto the live host.</summary>
    private void ApplyDiagnosticsSettings()
    {
        // Both flags go straight to the host; the setters below do the same for one flag each and
        // then save.
        _host.ActivityLoggingEnabled = _settings.LogActivity;
        _host.RecordPlayStatsEnabled = _settings.RecordPlayStats;
    }

    internal void SetLogActivity(bool on)
    {
        _settings.LogActivity = on;
        _host.ActivityLoggingEnabled = on;
        SaveSettings();
    }

    internal bool LogActivity => _settings.LogActivity;

    internal void SetRecordPlayStats(bool on)
    {
        _settings.RecordPlayStats = on;
        _host.RecordPlayStatsEnabled = on;
        SaveSettings();
    }

    internal bool RecordPlayStats => _settings.RecordPlayStats;

    internal void SetOpenRamDumpAfterExport(bool on)
    {
        _settings.OpenRamDumpAfterExport = on;
        SaveSettings();
    }

    internal bool OpenRamDumpAfterExport => _settings.OpenRamDumpAfterExport;

    internal void RevealRamDump(string path)
    {
        // Does nothing when the option is off or the path is blank. Explorer is started with
        // /select so the exported file is highlighted in its folder.
        if (!_settings.OpenRamDumpAfterExport || string.IsNullOrWhiteSpace(path)) return;
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or IOException) { }
    }

    private void ApplySaveGameStateSetting()
    {
        _host.SaveGameStateOnFinish = _settings.SaveGameStateOnFinish;
    }

    internal void SetSaveGameStateOnFinish(bool on)
    {
        _settings.SaveGameStateOnFinish = on;
        ApplySaveGameStateSetting();
        SaveSettings();
    }

    internal bool SaveGameStateOnFinish => _settings.SaveGameStateOnFinish;

    internal void SetCheckForUpdatesAutomatically(bool on)
    {
        _settings.CheckForUpdatesAutomatically = on;
        SaveSettings();
        // Turning the option on starts a check straight away; turning it off only prevents checks
        // from then on.
        if (on) MaybeAutoCheckForUpdatesAsync();
    }

    internal bool CheckForUpdatesAutomatically => _settings.CheckForUpdatesAutomatically;

    internal void SetUsePublishedCorrections(bool on)
    {
        _settings.UsePublishedCorrections = on;
        SaveSettings();
        // Corrections are reloaded whether the option goes on or off, so the change takes effect
        // immediately. Only enabling also starts an update check.
        LoadPublishedCorrections();
        if (on) MaybeAutoCheckForUpdatesAsync();
    }

    internal bool UsePublishedCorrections => _settings.UsePublishedCorrections;

    internal void SetKeepCabinetAspectRatio(bool on)
    {
        // Only stored here; nothing is applied to the live window.
        _settings.KeepCabinetAspectRatio = on;
        SaveSettings();
    }

    internal bool KeepCabinetAspectRatio => _settings.KeepCabinetAspectRatio;

    internal void SetFitCanvasToContentOnSave(bool on)
    {
        _settings.FitCanvasToContentOnSave = on;
        SaveSettings();
    }

    internal bool FitCanvasToContentOnSave => _settings.FitCanvasToContentOnSave;

    /// <summary>Where layouts are read from and saved to. Defaults to the user's layouts folder.</summary>
    internal string LayoutsFolder => LayoutsLocation.Resolve(_settings);

    internal static string DefaultLayoutsFolder => LayoutsLocation.DefaultUserFolder;

    internal bool TrySetLayoutsFolder(string path)
    {
        // Read-only mode refuses the change and keeps the current folder.
        if (SettingsAreReadOnly) return false;
        try
        {
            // Blank input means the default folder and is stored as null. Otherwise the path is
            // trimmed and made absolute, so " D:\Layouts " is stored as "D:\Layouts".
            string? trimmed = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());
            // The folder is created before the setting changes, so a path that cannot be created
            // is rejected and the old folder stays in use.
            Directory.CreateDirectory(trimmed ?? LayoutsLocation.DefaultUserFolder);
            _settings.LayoutsFolder = trimmed;   // null restores the default
            SaveSettings();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the four listed exception types are turned into false; any other exception
            // propagates to the caller.
            return false;
        }
    }

    /// <summary>Source checkouts are for editing DALVIDEX, so the debugger bar defaults
    /// on there and off for a release build. Runs once: an explicit choice always wins.</summary>
    private void ApplyDeveloperToolsDefault()
    {
        // The derived default is worked out again at every start until SetShowDeveloperTools
        // records an explicit choice through the Configured flag.
        if (!_settings.ShowDeveloperToolsConfigured)
            _settings.ShowDeveloperTools = IsSourceCheckout();
    }

    private void ApplyDeveloperToolsVisibility()
    {
        MenuDeveloperBar.Visibility = _settings.ShowDeveloperTools ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void SetShowDeveloperTools(bool show)
    {
        _settings.ShowDeveloperTools = show;
        _settings.ShowDeveloperToolsConfigured = true;
        ApplyDeveloperToolsVisibility();
        SaveSettings();
    }

    internal bool ShowDeveloperTools => _settings.ShowDeveloperTools;
    internal bool SettingsAreReadOnly => _arcadeChromeless;

    private static bool IsSourceCheckout()
    {
        try
        {
            // Walks up from the app's base directory to the drive root and looks for the solution
            // file in each folder. Any IO, access or path error counts as not being a checkout.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "DALVIDEX.slnx"))) return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return false;
    }

    /// <summary>Reopen where the window was last left, on the monitor it was last left on.
    /// Coordinates are device pixels, so they round-trip unchanged for a same-DPI monitor.
    /// Skipped in arcade presentation.</summary>
    private void RestoreWindowPlacement()
    {
        try
        {
            // A width or height of zero or less means no placement has been saved yet, so the
            // window keeps its default bounds.
            if (_arcadeChromeless || _settings.WindowWidth <= 0 || _settings.WindowHeight <= 0) return;
            // The bounds are set and pulled on-screen before maximising, so that a maximised
            // window restores down to the saved rectangle.
            AppWindow.MoveAndResize(new RectInt32(
                _settings.WindowX, _settings.WindowY, _settings.WindowWidth, _settings.WindowHeight));
            EnsureOnScreen();
            if (_settings.WindowMaximised && AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Maximize();
        }
        catch (Exception ex)
        {
            // A bad saved rectangle must never keep the app from starting; report and use the default.
            SetStatus($"Window placement not restored: {ex.Message}");
        }
    }

    private void CaptureAndSaveWindowPlacement()
    {
        try
        {
            // Fullscreen and chromeless geometry is never recorded; only other settings are
            // flushed.
            if (_fullscreen || IsChromeless)
            {
                SaveSettings(); // settings flushed; placement stays the last real window's
                return;
            }
            // Reads the window's bounds and maximised state from its native handle. If nothing is
            // read, the previously saved values are written back unchanged.
            if (WindowRestoreBounds.Read(WinRT.Interop.WindowNative.GetWindowHandle(this)) is var (x, y, width, height, maximised))
            {
                _settings.WindowX = x;
                _settings.WindowY = y;
                _settings.WindowWidth = width;
                _settings.WindowHeight = height;
                _settings.WindowMaximised = maximised;
            }
            SaveSettings();
        }
        catch { /* placement persistence is best-effort */ }
    }

    /// <summary>A saved position belonging to a monitor that has since disconnected must not reopen
    /// off-screen. Pull the window onto the nearest monitor's work area, shrinking a window that is
    /// now larger than that display.</summary>
    private void EnsureOnScreen()
    {
        PointInt32 position = AppWindow.Position;
        SizeInt32 size = AppWindow.Size;
        // A zero-sized window has nothing to correct.
        if (size.Width <= 0 || size.Height <= 0) return;
        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // Shrinking the window to the work area first keeps each clamp range valid, because
        // Math.Clamp throws when its minimum is larger than its maximum.
        int width = Math.Min(size.Width, work.Width);
        int height = Math.Min(size.Height, work.Height);
        // Example: with a work area at (0,0) of 1920x1040, a 1200-wide window at x=2500 keeps its
        // width and moves to x=720. A 2400-wide window shrinks to 1920 and lands at x=0.
        int x = Math.Clamp(position.X, work.X, work.X + work.Width - width);
        int y = Math.Clamp(position.Y, work.Y, work.Y + work.Height - height);
        // The window is only moved when something actually changed.
        if (x != position.X || y != position.Y || width != size.Width || height != size.Height)
            AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
    }

    /// <summary>
    /// Worked out again from the current manifest on every read. It is null when no layout model is
    /// loaded.
    /// </summary>
    private CabinetSkin? ActiveSkin => _editModel is { } model ? CabinetSkinVisuals.Find(model.ToManifest(), _activeSkinId) : null;

    /// <summary>
    /// The name shown when no style is active.
    /// </summary>
    private string ActiveStyleName => ActiveSkin?.Name ?? "Base";

    private void InitialiseSkinState(LayoutManifest manifest)
    {
        // A style named in the mode request takes priority over the style remembered for this
        // layout.
        Guid? activeSkinId = _modeRequest.Skin is { Length: > 0 } requested
            ? ResolveSkin(manifest, requested)
            : _settings.ActiveSkinFor(manifest.Id);
        // The id is kept only if this manifest still contains a style with it; otherwise the base
        // style is used.
        _activeSkinId = activeSkinId is { } id && manifest.Skins.Any(skin => skin.Id == id) ? id : null;
        RebuildCabinetStyleChrome();
    }

    private static Guid? ResolveSkin(LayoutManifest manifest, string requested)
    {
        // The base tag gives null, meaning the base style. A GUID counts only if it matches a
        // style in this manifest.
        if (string.Equals(requested, BaseStyleTag, StringComparison.OrdinalIgnoreCase)) return null;
        if (Guid.TryParse(requested, out Guid id) && manifest.Skins.Any(skin => skin.Id == id)) return id;
        // Otherwise match a style by its name.
        return manifest.Skins.FirstOrDefault(skin => string.Equals(skin.Name, requested, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    private LayoutElement ResolveActiveElement(LayoutElement element)
        => CabinetSkinVisuals.Resolve(element, ActiveSkin);

    private void SwitchActiveSkin(Guid? skinId, bool remember = true)
    {
        if (_editModel is not { } model) return;
        LayoutManifest manifest = model.ToManifest();
        // An id not found in the current layout falls back to the base style instead of being
        // stored.
        if (skinId is { } id && manifest.Skins.All(skin => skin.Id != id)) skinId = null;
        _activeSkinId = skinId;
        // When the mode request forces a style, that style is shown but not saved, so the user's
        // remembered choice for the layout is kept.
        if (remember && _modeRequest.Skin == null)
        {
            _settings.RememberActiveSkin(manifest.Id, skinId);
            SaveSettings();
        }
        // Re-renders the layout with the new style, then rebuilds the style menu and combo box,
        // refreshes the property dock, and reports the style in the status bar.
        RenderWorkingLayout();
        RebuildCabinetStyleChrome();
        UpdatePropertyDock();
        SetStatus($"Cabinet style: {ActiveStyleName}.");
    }

    private void RebuildCabinetStyleChrome()
    {
        // Returns early when the style menu or the combo box does not exist yet.
        if (MenuCabinetStyle == null || SkinSelector == null) return;
        IReadOnlyList<CabinetSkin> skins = _editModel?.ToManifest().Skins ?? Array.Empty<CabinetSkin>();
        MenuCabinetStyle.Items.Clear();
        AddStyleMenuItem("Base", null);
        foreach (CabinetSkin skin in skins) AddStyleMenuItem(skin.Name, skin.Id);
        MenuCabinetStyle.IsEnabled = _editModel is not null;
        MenuManageCabinetStyles.IsEnabled = _editMode && _editModel is not null;
        // The flag stays true only while the combo box is being refilled and its selection set;
        // the finally block clears it even if this part throws.
        _suppressSkinSelector = true;
        try
        {
            SkinSelector.Items.Clear();
            SkinSelector.Items.Add(new ComboBoxItem { Content = "Base", Tag = BaseStyleTag });
            foreach (CabinetSkin skin in skins)
                SkinSelector.Items.Add(new ComboBoxItem { Content = skin.Name, Tag = skin.Id.ToString("D") });
            // Item 0 is always Base, so a style's position is its list index plus one. For
            // example, the second style gives SelectedIndex 2, and an active id that is not in the
            // list gives 0.
            SkinSelector.SelectedIndex = _activeSkinId is { } active
                ? skins.Select((skin, index) => (skin, index)).Where(item => item.skin.Id == active).Select(item => item.index + 1).DefaultIfEmpty(0).First()
                : 0;
            // The selector and its separator are hidden when the layout has no styles of its own.
            Visibility visibility = skins.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SkinSelector.Visibility = visibility;
            SkinSelectorSeparator.Visibility = visibility;
        }
        finally { _suppressSkinSelector = false; }
        if (PropertyDockHeader != null) PropertyDockHeader.Text = $"PROPERTIES - {ActiveStyleName.ToUpperInvariant()}";
    }

    private void AddStyleMenuItem(string name, Guid? skinId)
    {
        // The tag carries the style id in GUID "D" format, or the base tag; OnCabinetStyleClicked
        // parses it back to choose the style.
        var item = new ToggleMenuFlyoutItem
        {
            Text = name,
            Tag = skinId?.ToString("D") ?? BaseStyleTag,
            IsChecked = skinId == _activeSkinId,
        };
        item.Click += OnCabinetStyleClicked;
        MenuCabinetStyle.Items.Add(item);
    }

    private void OnCabinetStyleClicked(object sender, RoutedEventArgs e)
    {
        // Any tag that does not parse as a GUID selects the base style. The choice is remembered
        // because SwitchActiveSkin is called with its default remember flag.
        if (sender is ToggleMenuFlyoutItem { Tag: string tag })
            SwitchActiveSkin(Guid.TryParse(tag, out Guid id) ? id : null);
    }
}
