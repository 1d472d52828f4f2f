/*
 * Runs the main window's machine-level commands: asking how many stations a linked cabinet seats,
 * growing or shrinking a saved linked cabinet, editing log channels, opening tool and help
 * windows, building a new layout's starting elements, and opening layouts or ROMs. Station changes
 * always go through the saved file: ReadSavedLinkedCabinetAsync loads it, LinkedCabinetRoster
 * rewrites its manifest, and WriteAndRestart saves it and hands it to RelaunchWith. Opening a file
 * either rebinds the running host in place or relaunches. It does the first only when a machine is
 * open and the file pins the same ROM digest. The methods share _settings, _host, _layoutPath and
 * the tool-window fields that the OpenOrFocus calls read and assign.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Memory;
using Dalvidex.Core.Programs;
using Dalvidex.Core.Programs.Mining;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Windows.Storage;
using Windows.UI;
using WinRT.Interop;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Whether a master image and a station image form one of the linked pairs in the
    /// bring-up catalogue. Null when the catalogue is not there or cannot be read.
    /// </summary>
    private static bool? IsCataloguedPair(string masterSha256, string stationSha256)
    {
        // Candidate catalogue files in priority order: the repository's ROMs folder first, when a
        // repository root is found, then the ROMs folder beside the running executable.
        var candidates = new List<string>();
        string? repoRoot = CabinetProfileFactory.RepositoryRoot();
        if (repoRoot != null)
        {
            candidates.Add(Path.Combine(repoRoot, "ROMs", "targets.json"));
        }
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "ROMs", "targets.json"));
        // The first candidate that exists is used, so a repository copy shadows the one shipped
        // beside the executable.
        string? path = candidates.FirstOrDefault(File.Exists);
        if (path == null)
        {
            return null;
        }
        try
        {
            // Property names match regardless of case. A file whose whole JSON value is null
            // deserializes to null and is handled the same way as a missing catalogue.
            BringupManifest? manifest = JsonSerializer.Deserialize<BringupManifest>(
                File.ReadAllBytes(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest == null)
            {
                return null;
            }
            // Digests are compared case-insensitively, so upper- and lower-case hex spellings of
            // the same SHA-256 still match a catalogued master and station pair.
            return LinkPairing.Pair(manifest.Targets).Any(pair =>
                string.Equals(pair.Master.Sha256, masterSha256, StringComparison.OrdinalIgnoreCase)
                && string.Equals(pair.Station.Sha256, stationSha256, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception error) when (
            error is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            // Null, not false: a caller can tell "no such pair in a readable catalogue" from "no
            // catalogue to ask". This covers a file that vanishes between the Exists check and the
            // read, which surfaces here as an IOException.
            return null;
        }
    }

    /// <summary>
    /// Asks how many stations a linked cabinet should seat, returning the chosen count
    /// and recording it for this machine, or null when the player backs out. The
    /// cabinet must restart at the new count, so the prompt says so before it is asked.
    /// </summary>
    private async Task<int?> PromptStationCountAsync(CommunitySeating seating)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            Text = "Choose how many stations this cabinet seats. DALVIDEX remembers the last "
                + "count it ran, so this default is what it last used.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        content.Children.Add(new TextBlock
        {
            Text = "Changing the count re-wires the boards. The cabinet cannot gain or lose a "
                + "station at a definition boundary, so it restarts once to apply it.",
            TextWrapping = TextWrapping.WrapWholeWords,
            Foreground = (Brush)Application.Current.Resources["SecondaryText"],
        });

        var combo = new ComboBox { MinWidth = 96 };
        // One entry per allowed count, inclusive at both ends, so every item in the list is an int
        // the dialog can hand back.
        for (int n = CommunitySeating.MinimumStations; n <= CommunitySeating.MaximumStations; n++)
        {
            combo.Items.Add(n);
        }
        // The seating stores stations beyond the first, so the current total is one more. For
        // example, ExtraStations of 2 preselects 3.
        combo.SelectedItem = seating.ExtraStations + 1;
        content.Children.Add(combo);

        var dialog = new ContentDialog
        {
            Title = "How many stations?",
            Content = content,
            PrimaryButtonText = "Restart with this count",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
        };
        // Cancelling, or closing with no int selected, both count as backing out. The settings are
        // touched only after a primary press with a valid count.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary
            || combo.SelectedItem is not int chosen)
        {
            return null;
        }
        // The chosen count is recorded in the in-memory linked settings before it is returned, so
        // the next prompt defaults to it.
        _settings.Linked.StationCount = chosen;
        return chosen;
    }

    /// <summary>
    /// Grows the saved cabinet by one station: clones its last station onto a new board
    /// beside it, then rewrites the file and restarts on it.
    /// </summary>
    private async Task AddStationAsync()
    {
        (string path, LayoutBundle bundle, List<RomBinding> players)? saved =
            await ReadSavedLinkedCabinetAsync("Add Station");
        // The reader has already reported why it returned null, so this method just stops without
        // a message of its own.
        if (saved is not (string path, LayoutBundle bundle, List<RomBinding> players))
        {
            return;
        }
        // The limit is checked before the confirmation dialog, so the player is never asked to
        // confirm a change that cannot be made.
        if (players.Count >= MaxLinkedStations)
        {
            SetStatus(
                $"A linked cabinet seats at most {MaxLinkedStations} stations: boards are "
                + $"strapped as terminals 2 to {MaxLinkedStations + 1}, and every one is taken.");
            return;
        }
        bool confirmed = await ConfirmAsync(
            "Add a station?",
            "DALVIDEX clones the cabinet's last station onto a new board beside it: the same "
            + "program, freshly copied elements. The change is written to "
            + $"{Path.GetFileName(path)} and the cabinet restarts on it, because a running "
            + "machine cannot gain a board. It is not an editor undo step; Remove Station "
            + "puts it back.",
            "Add station");
        if (!confirmed)
        {
            return;
        }
        try
        {
            // The manifest is replaced only when the roster call succeeds. On InvalidDataException
            // the bundle is left as read and nothing is written or relaunched.
            bundle.Manifest = LinkedCabinetRoster.AddStation(bundle.Manifest);
        }
        catch (InvalidDataException error)
        {
            SetStatus($"Could not add a station: {error.Message}");
            return;
        }
        // The file write and the relaunch happen only after the roster change succeeded.
        WriteAndRestart(bundle, path, "grown by one station");
    }

    /// <summary>
    /// Shrinks the saved cabinet by its last station, then rewrites the file and
    /// restarts on it.
    /// </summary>
    private async Task RemoveStationAsync()
    {
        (string path, LayoutBundle bundle, List<RomBinding> players)? saved =
            await ReadSavedLinkedCabinetAsync("Remove Station");
        if (saved is not (string path, LayoutBundle bundle, List<RomBinding> players))
        {
            return;
        }
        // The minimum is checked before confirming, mirroring the upper bound in AddStationAsync.
        if (players.Count <= CommunitySeating.MinimumStations)
        {
            SetStatus(
                $"A linked cabinet always seats at least "
                + $"{CommunitySeating.MinimumStations} stations; there is nothing to remove.");
            return;
        }
        bool confirmed = await ConfirmAsync(
            "Remove a station?",
            "DALVIDEX puts the socket the last station replaced back in the drew, its pay-out "
            + "window boarded shut, and wires what the removed station owned back to this "
            + $"one. The change is written to {Path.GetFileName(path)} and the cabinet "
            + $"restarts on it. DALVIDEX Station {players.Count} is not deleted from disk: a "
            + "plugged-in socket is something the player fits, so a new station elsewhere "
            + "can be switched back in.",
            "Remove station");
        if (!confirmed)
        {
            return;
        }
        try
        {
            // As with adding, a roster refusal leaves the file untouched and the machine running.
            bundle.Manifest = LinkedCabinetRoster.RemoveStation(bundle.Manifest, players[^1].Board);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            SetStatus($"Could not remove the station: {error.Message}");
            return;
        }
        WriteAndRestart(bundle, path, "shrunk by one station");
    }

    /// <summary>
    /// The saved cabinet's bundle and its player stations in board order, after the
    /// editor's pending changes have been saved or discarded. Null when a message has
    /// already been shown: there is no saved cabinet, or the file cannot be read.
    /// </summary>
    private async Task<(string Path, LayoutBundle Bundle, List<RomBinding> Players)?>
        ReadSavedLinkedCabinetAsync(string verb)
    {
        // The cabinet is read back from its saved path, not from the window's live state, so the
        // rewrite starts from exactly what is on disk.
        string? path = _layoutPath;
        if (path is null)
        {
            SetStatus(
                $"Save the cabinet as a layout first: {verb} rewrites the saved file, and "
                + "this one has never been saved.");
            return null;
        }
        // A false result means the player declined to save or discard. The command stops there, so
        // unsaved edits are never lost to the rewrite.
        if (!await PromptToSaveAsync(
            "Save the layout first?",
            $"{verb} rewrites the saved cabinet file and restarts the machine on it, so "
            + "unsaved layout changes must be saved or discarded first."))
        {
            return null;
        }
        LayoutBundle bundle;
        List<RomBinding> players;
        try
        {
            // Every reader failure listed below becomes a status message and a null result, so the
            // station commands never see a half-read bundle.
            bundle = LayoutBundleReader.ReadFile(path);
        }
        catch (Exception error) when (
            error is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or UnsupportedSchemaVersionException
            or UnsupportedFeatureException
            or JsonException)
        {
            SetStatus($"Could not read {Path.GetFileName(path)}: {error.Message}");
            return null;
        }
        // Only player-role ROMs count as stations. Sorting by board makes the last element the
        // highest-numbered board, which is the station Add clones and Remove takes away.
        players = bundle.Manifest.Roms
            .Where(rom => rom.Role == RomRole.Player)
            .OrderBy(rom => rom.Board)
            .ToList();
        // A layout with no player ROM is not a linked cabinet, so both station commands are
        // refused here rather than inside the roster code.
        if (players.Count == 0)
        {
            SetStatus(
                $"{verb} needs a linked cabinet, and this layout declares no player station. "
                + "Build one with File > New Linked Cabinet.");
            return null;
        }
        return (path, bundle, players);
    }

    /// <summary>
    /// Writes a rewired cabinet and restarts on it: the booted machine's wiring is fixed
    /// at boot, so the new arrangement only takes over once the cabinet relaunches from
    /// the file.
    /// </summary>
    private void WriteAndRestart(LayoutBundle bundle, string path, string change)
    {
        try
        {
            // If the write fails, the method returns before the relaunch. The running machine
            // stays as it was and the file keeps whatever the failed write left.
            LayoutBundleWriter.WriteFile(bundle, path);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            SetStatus($"Could not save {Path.GetFileName(path)}: {error.Message}");
            return;
        }
        SetStatus(
            $"{Path.GetFileName(path)} {change}; restarting the cabinet on it.");
        // The path is added to recents before relaunching, because RelaunchWith closes this window
        // once the new process starts.
        AddRecent(path);
        RelaunchWith(path);
    }

    /// <summary>
    /// Asks a question a destructive menu command must not act on without, returning
    /// whether the player confirmed. Newline-bearing messages render as separate lines.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message, string primary)
    {
        var body = new StackPanel { Spacing = 8 };
        // Splitting on '\n' gives each line its own wrapped TextBlock. A message with no newline
        // becomes a single block.
        foreach (string line in message.Split('\n'))
        {
            body.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }
        // The Close button is the default, so pressing Enter cancels. A destructive command then
        // runs only on an explicit press of the primary button.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = body,
            PrimaryButtonText = primary,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Opens the logging settings: the channels, the log folder and how long logs are kept,
    /// saved and applied together.
    /// </summary>
    private async void OnMenuDeveloperLogging(object sender, RoutedEventArgs e)
    {
        await OnLoggingSettingsClick(sender, e);
        RootGrid.Focus(FocusState.Programmatic);
    }

    private async Task ShowLoggingDialogAsync()
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            Text = "Which detail channels are written to the log file. Nothing here affects "
                + "how the cabinet runs; it is all for diagnosing a problem. Always written: "
                + "calls into the native library, reel housing transitions, filter refusals, "
                + "and anything that throws.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        content.Children.Add(new TextBlock
        {
            Text = "Every draw, so far too voluminous to be useful:",
            Foreground = (Brush)Application.Current.Resources["SecondaryText"],
            Margin = new Thickness(0, 4, 0, 0),
        });

        // Each toggle writes the whole settings object to the default settings file at once, not
        // just the channel that changed.
        void Save() => _settings.Save(SettingsFile.Default);

        // Channel sets IsChecked before these handlers are attached, so building the dialog fires
        // no Checked event and does not save.
        CheckBox autoplay = Channel("Autoplay decisions", _settings.Logging.Autoplay);
        autoplay.Checked += (_, _) => { _settings.Logging.Autoplay = true; Save(); };
        autoplay.Unchecked += (_, _) => { _settings.Logging.Autoplay = false; Save(); };

        CheckBox game = Channel("Game logic", _settings.Logging.Game);
        game.Checked += (_, _) => { _settings.Logging.Game = true; Save(); };
        game.Unchecked += (_, _) => { _settings.Logging.Game = false; Save(); };

        CheckBox sound = Channel("Sound", _settings.Logging.Sound);
        sound.Checked += (_, _) => { _settings.Logging.Sound = true; Save(); };
        sound.Unchecked += (_, _) => { _settings.Logging.Sound = false; Save(); };

        CheckBox ccTalk = Channel("ccTalk", _settings.Logging.CcTalk);
        ccTalk.Checked += (_, _) => { _settings.Logging.CcTalk = true; Save(); };
        ccTalk.Unchecked += (_, _) => { _settings.Logging.CcTalk = false; Save(); };

        CheckBox reels = Channel("Reel strips", _settings.Logging.Reels);
        reels.Checked += (_, _) => { _settings.Logging.Reels = true; Save(); };
        reels.Unchecked += (_, _) => { _settings.Logging.Reels = false; Save(); };

        CheckBox errors = Channel("Filter refusals", _settings.Logging.Errors);
        errors.Checked += (_, _) => { _settings.Logging.Errors = true; Save(); };
        errors.Unchecked += (_, _) => { _settings.Logging.Errors = false; Save(); };

        content.Children.Add(autoplay);
        content.Children.Add(game);
        content.Children.Add(sound);
        content.Children.Add(ccTalk);
        content.Children.Add(reels);
        content.Children.Add(errors);

        // The scroll viewer's height follows the root grid, less a margin, once the grid has been
        // laid out. Before layout ActualHeight is 0, and a fixed 480 is used instead.
        var dialog = new ContentDialog
        {
            Title = "Logging",
            Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = RootGrid.ActualHeight > 0 ? RootGrid.ActualHeight - 140 : 480,
            },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
        };
        await dialog.ShowAsync();
    }

    private static CheckBox Channel(string label, bool value)
    {
        // This only builds the box with its starting state; the caller wires the handlers that
        // store and save the value.
        return new CheckBox { Content = label, IsChecked = value };
    }

    /// <summary>
    /// The Logging menu item shows a tick icon once any channel is on.
    /// </summary>
    private void UpdateLoggingMenuIndicator()
    {
        var logging = _settings.Logging;
        // The tick shows if any single channel is on, and clears only when all six are off.
        bool anyOn = logging.Autoplay || logging.Game || logging.Sound || logging.CcTalk
            || logging.Reels || logging.Errors;
        MenuLogging.Icon = anyOn ? new SymbolIcon(Symbol.Accept) : null;
    }

    private void OnMenuSettings(object sender, RoutedEventArgs e) => OpenSettings();

    private void OpenSettings()
    {
        // The getter and setter give the helper the field that holds this tool window, and the
        // factory builds a new one when there is none. The other tool-window commands below follow
        // the same pattern with their own fields.
        DalvidexWindowChrome.OpenOrFocus(
            () => _settingsWindow,
            window => _settingsWindow = window,
            () => new SettingsWindow(this));
    }

    // Close() raises no AppWindow.Closing, so Exit asks the close button's unsaved-changes question
    // itself; Cancel leaves the window, the layout and its autosave as they were.
    private void OnMenuFileExit(object sender, RoutedEventArgs e) => ConfirmCloseAsync();

    private void OnMenuViewToolbar(object sender, RoutedEventArgs e) => SetToolbarShown(MenuShowToolbar.IsChecked);
    private void OnMenuViewStatsPanel(object sender, RoutedEventArgs e) => SetStatsPanelShown(MenuStatsPanel.IsChecked);

    private void OnMenuViewLampMatrix(object sender, RoutedEventArgs e)
    {
        DalvidexWindowChrome.OpenOrFocus(
            () => _lampMatrixWindow,
            window => _lampMatrixWindow = window,
            () => new LampMatrixWindow(this));
    }

    private void OnMenuViewSidePanel(object sender, RoutedEventArgs e) => SetSidePanelShown(MenuSidePanel.IsChecked);
    private void OnMenuViewStationOutlines(object sender, RoutedEventArgs e) => SetStationOutlines(MenuStationOutlines.IsChecked);
    private void OnMenuViewFullscreen(object sender, RoutedEventArgs e) => SetFullscreen(MenuFullscreen.IsChecked);
    private void OnMenuViewAlwaysOnTop(object sender, RoutedEventArgs e) => SetAlwaysOnTop(MenuAlwaysOnTop.IsChecked);
    private void OnMenuMachinePause(object sender, RoutedEventArgs e) => SetPaused(MenuPause.IsChecked);
    private void OnMenuMachineReset(object sender, RoutedEventArgs e) => ResetMachine();
    private void OnMenuMachineClearRam(object sender, RoutedEventArgs e) => ClearMachineRam();

    private void OnMenuMachineSound(object sender, RoutedEventArgs e) => SetSoundOn(MenuSound.IsChecked);

    private void OnMenuMachineSnapshots(object sender, RoutedEventArgs e)
    {
        DalvidexWindowChrome.OpenOrFocus(
            () => _snapshotsWindow,
            window => _snapshotsWindow = window,
            () => new SnapshotsWindow(_host));
    }

    /// <summary>
    /// Reveals the machine's battery image in Explorer. When the image has never been
    /// saved there is nothing to select, so the data folder opens instead and says so.
    /// </summary>
    private void OnMenuMachineShowBatteryFile(object sender, RoutedEventArgs e)
    {
        string path = _host.BatterySramPath;
        // A battery image that has never been written has no file to highlight in Explorer, so the
        // data folder is opened unselected instead.
        if (!File.Exists(path))
        {
            ShowInExplorer(DalvidexStorage.DataDirectory, select: false);
            SetStatus("No battery image saved yet; showing the data folder.");
            return;
        }
        ShowInExplorer(path, select: true);
    }

    private void OnMenuCabinetDoorsKeys(object sender, RoutedEventArgs e)
    {
        DalvidexWindowChrome.OpenOrFocus(
            () => _doorsAndKeysWindow,
            window => _doorsAndKeysWindow = window,
            () => new DoorsAndKeysWindow(_host));
    }

    private void OnMenuCabinetPlugsSwitches(object sender, RoutedEventArgs e)
    {
        DalvidexWindowChrome.OpenOrFocus(
            () => _plugsAndSwitchesWindow,
            window => _plugsAndSwitchesWindow = window,
            () => new PlugsAndSwitchesWindow(this));
    }

    private void OnMenuCabinetMachineInfo(object sender, RoutedEventArgs e)
    {
        DalvidexWindowChrome.OpenOrFocus(
            () => _machineInfoWindow,
            window => _machineInfoWindow = window,
            () => new MachineInfoWindow());
    }

    private void OnMenuDeveloperTurbo(object sender, RoutedEventArgs e) => SetTurbo(MenuTurbo.IsChecked);

    private void OnMenuDeveloperSoakTest(object sender, RoutedEventArgs e)
    {
        DalvidexWindowChrome.OpenOrFocus(() => _soakTestWindow, window => _soakTestWindow = window, () => new SoakTestWindow());
    }

    private void OnMenuDeveloperDumpRam(object sender, RoutedEventArgs e)
    {
        _host.RequestRamDump();
        SetStatus("Dumping the battery-backed SRAM...");
    }

    private void OnMenuHelpContents(object sender, RoutedEventArgs e) => OpenHelp("welcome");
    private void OnMenuHelpShortcuts(object sender, RoutedEventArgs e) => OpenHelp("shortcuts");

    /// <summary>
    /// Opens the help window, or brings the open one forward, on the given page, passing
    /// it the shortcuts the loaded layout's buttons carry.
    /// </summary>
    private void OpenHelp(string tag = "welcome")
    {
        // Shortcuts are collected on every call, so an already-open help window is refreshed with
        // the current layout's keys.
        IReadOnlyList<HelpShortcut> layoutKeys = CollectLayoutShortcuts();
        DalvidexWindowChrome.OpenOrFocus(
            () => _helpWindow,
            window => _helpWindow = window,
            () => new HelpWindow(tag, layoutKeys));
        // A help window that was already open is also switched to the requested page. The
        // constructor only sets the page for a newly created one.
        _helpWindow?.ShowPage(tag, layoutKeys);
    }

    /// <summary>
    /// Every button in the loaded layout that carries a key, with what pressing it does.
    /// </summary>
    private IReadOnlyList<HelpShortcut> CollectLayoutShortcuts()
    {
        // With no layout loaded there is no manifest, and the help window gets an empty shortcut
        // list.
        IReadOnlyList<LayoutElement>? manifest = Cabinet.Manifest?.Elements;
        if (manifest is null)
        {
            return Array.Empty<HelpShortcut>();
        }
        // Only buttons with a key chord become rows. Each row pairs the chord's description with
        // the action text from DescribeButtonAction.
        return manifest
            .OfType<ButtonElement>()
            .Where(button => button.Key is not null)
            .Select(button => new HelpShortcut(KeyChordRules.Describe(button.Key), DescribeButtonAction(button)))
            .ToList();
    }

    /// <summary>
    /// A button's shortcut row in the help window: a coin button names the channel it
    /// inserts on; any other button reads as its caption, or its label when it has none.
    /// </summary>
    private static string DescribeButtonAction(ButtonElement button)
    {
        // A coin channel wins over any caption: a coin button is always described by the channel
        // it inserts on.
        if (button.CoinChannel is int channel)
        {
            return $"Insert a coin on channel {channel}";
        }
        // A caption that is empty or only whitespace counts as absent, and the element's generic
        // label is used.
        return string.IsNullOrWhiteSpace(button.Caption)
            ? ElementDescription.Label(button)
            : button.Caption!;
    }

    private void OnMenuHelpAbout(object sender, RoutedEventArgs e)
    {
        DalvidexWindowChrome.OpenOrFocus(
            () => _aboutWindow,
            window => _aboutWindow = window,
            () => new AboutWindow());
    }

    private void ShowInExplorer(string path, bool select)
    {
        try
        {
            // With select true, Explorer's /select switch opens the containing folder with the
            // file highlighted. The path is quoted so spaces survive.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = select ? $"/select,\"{path}\"" : $"\"{path}\"",
                UseShellExecute = true,
            });
        }
        catch (System.Exception error)
        {
            // Any failure to start Explorer is reported in the status bar rather than thrown out
            // of a menu handler.
            SetStatus($"Could not open Explorer: {error.Message}");
        }
    }

    /// <summary>
    /// New cabinet: the page width, plus whether to start from the scaffold or from a blank
    /// canvas (the page height scales to keep the footprint). Returns null if the player
    /// cancels.
    /// </summary>
    private async Task<(double Width, double Height, bool UseScaffold)?> ShowNewLayoutDialogAsync()
    {
        var fromScaffold = new RadioButton
        {
            Content = "Start from the ROM's controls (recommended)",
            GroupName = "NewLayoutStart",
            IsChecked = true,
        };
        var fromBlank = new RadioButton
        {
            Content = "Start blank: a bare canvas of width x height",
            GroupName = "NewLayoutStart",
        };
        StackPanel startChoice = new() { Spacing = 4, Children = { fromScaffold, fromBlank } };

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock { Text = PageSizeHelpText, TextWrapping = TextWrapping.WrapWholeWords });
        content.Children.Add(startChoice);

        // The dialog is shown at most twice. The first pass uses the default rows. A bad width or
        // height sets a status message and goes round once more with fresh rows; a second failure
        // falls through to null.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The rows are built for the choice as it stood before this pass (the scaffold on the
            // first); the radio button is read again once the dialog returns.
            bool scaffold = attempt == 0 || fromScaffold.IsChecked == true;
            ItemsMathPanel panel = attempt == 0
                ? LayoutDialogs.BuildDefaultNumberRowsFrom(
                    (int)LayoutDialogs.DefaultCabinetWidth, (int)LayoutDialogs.DefaultCabinetHeight)
                : LayoutDialogs.BuildNumberRows(
                    (int)LayoutDialogs.DefaultCabinetWidth,
                    scaffold ? ScaffoldLabelBand.MinimumPageWidth : LayoutDialogs.MinimumCabinetSize,
                    scaffold ? ScaffoldLabelBand.MinimumPageHeight : LayoutDialogs.MinimumCabinetSize);
            content.Children.Add(panel);
            var dialog = new ContentDialog
            {
                Title = "New cabinet layout",
                Content = content,
                PrimaryButtonText = "Create",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = RootGrid.ActualTheme,
            };
            ContentDialogResult result = await dialog.ShowAsync();
            // The shared content and this pass's rows are let go, so a second pass can show the
            // content in a new dialog with only its own rows.
            dialog.Content = null;
            content.Children.Remove(panel);
            if (result != ContentDialogResult.Primary)
            {
                return null;
            }
            scaffold = fromScaffold.IsChecked == true;
            // The message index from a failed parse selects the matching text from the dialog's
            // width messages.
            if (!panel.TryGetNumber(out double requestedWidth, out int widthMessage))
            {
                SetStatus(LayoutDialogs.WidthFieldMessages[widthMessage]);
                continue;
            }
            // Both height limits are areas divided by the width just entered, so the footprint
            // stays within bounds. For example, a width of 4 allows heights from a quarter of the
            // minimum size to a quarter of MaximumCabinetSize.
            double minimumHeight = (scaffold ? ScaffoldLabelBand.MinimumPageHeight : LayoutDialogs.MinimumCabinetSize) / requestedWidth;
            double maximumHeight = LayoutDialogs.MaximumCabinetSize / requestedWidth;
            if (!panel.TryGetHeight(minimumHeight, maximumHeight, out double requestedHeight, out int heightMessage))
            {
                SetStatus(LayoutDialogs.HeightFieldMessages[heightMessage]);
                continue;
            }
            // Width, height and the start choice are returned together only after both fields have
            // parsed within range.
            return (requestedWidth, requestedHeight, scaffold);
        }
        // Reached only when both passes ended with a validation failure.
        return null;
    }

    /// <summary>
    /// The starting elements for a new layout, built from this ROM's program record when
    /// there is one: its lamps, its reel motors and its LED digits, together with the
    /// cabinet's catalogued inputs and the coin slots mined from the image. hasRecord says
    /// whether a record was found.
    /// </summary>
    private IReadOnlyList<LayoutElement> BuildScaffoldElements(double canvasWidth, double canvasHeight, out bool hasRecord)
    {
        string romSha256 = RomImageDigest.ForFile(_host.Profile.RomPath);
        ProgramRecord? record = null;
        // An empty digest skips the store lookup. hasRecord is true only when the lookup succeeds
        // and yields a non-null record.
        hasRecord = romSha256.Length > 0 && ProgramRecordStore.Default.TryGet(romSha256, out record)
            && record is not null;
        // Every record section is optional. A missing record or section contributes an empty array
        // or zero, so the scaffold still gets its inputs and coin slots.
        ScaffoldLamp[] lamps = record?.Lamps?.Select(lamp => new ScaffoldLamp(lamp.Slug, lamp.DisplayName)).ToArray()
            ?? Array.Empty<ScaffoldLamp>();
        // Several strips can share a reel motor, so the indices are deduplicated and sorted. For
        // example, strips on reels 2, 0 and 2 give motors [0, 2].
        int[] stripMotors = record?.Strips?.Strips.Select(strip => strip.RomReelIndex).Distinct().Order().ToArray()
            ?? Array.Empty<int>();
        int ledCount = record?.Leds?.Digits.Count ?? 0;
        return LayoutScaffold.Build(canvasWidth, canvasHeight, CatalogueInputs(), MinedCoinSlots(),
            lamps, stripMotors, ledCount);
    }

    /// <summary>
    /// One scaffold input per cabinet input the catalogue defines: those in the preferred
    /// order first, then the rest alphabetically, each captioned in capitals with hyphens
    /// read as spaces.
    /// </summary>
    private static IReadOnlyList<ScaffoldInput> CatalogueInputs()
    {
        // Catalogue names sorted case-insensitively give a stable alphabetical order for the
        // inputs that have no preferred position.
        List<string> mined = Dalvidex.Core.Devices.CabinetInputCatalog.Definitions.Keys
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Preferred names appear only if the catalogue defines them, in the preferred list's
        // order. Every other catalogue name follows alphabetically, so each name appears exactly
        // once.
        IReadOnlyList<string> ordered = PreferredInputOrder.Where(mined.Contains)
            .Concat(mined.Where(name => !PreferredInputOrder.Contains(name)))
            .ToArray();
        // For example, a name cash-out is captioned CASH OUT.
        return ordered.Select(name => new ScaffoldInput(name, name.Replace('-', ' ').ToUpperInvariant())).ToArray();
    }

    /// <summary>
    /// The coin slots found by mining this program's image, one per channel that credits
    /// a value, captioned with that value. When the image cannot be read or carries no
    /// such channel, a single unlabelled slot is returned instead.
    /// </summary>
    private IReadOnlyList<ScaffoldCoin> MinedCoinSlots()
    {
        try
        {
            // The image is read from the profile's ROM path each time the scaffold is built.
            S19Image image = S19Image.Load(_host.Profile.RomPath);
            CoinChannelMatch? match = new CoinChannelMiner().Mine(image.Data, 0x60000000u);
            if (match is not null)
            {
                var slots = new List<ScaffoldCoin>();
                // Pence is indexed from zero but slots are numbered from one. Channels that credit
                // nothing are skipped. For example, Pence [0, 20, 100] gives slot 2 "20p" and slot
                // 3 "£1".
                for (int channel = 0; channel < match.Pence.Count; channel++)
                {
                    int pence = match.Pence[channel];
                    if (pence > 0)
                    {
                        slots.Add(new ScaffoldCoin(channel + 1, PenceCaption(pence)));
                    }
                }
                if (slots.Count > 0)
                {
                    return slots;
                }
            }
        }
        catch (Exception error) when (
            error is IOException
            or S19FormatException
            or ArgumentException)
        {
            // An unreadable image falls back to the single unlabelled slot below.
        }
        // Reached when mining finds no match, every channel credits zero, or one of the caught
        // exceptions occurs.
        return new[] { new ScaffoldCoin(1, "INSERT COIN") };
    }

    /// <summary>
    /// A coin's value as a caption: pence below one pound, \u00A3n for whole pounds, and
    /// \u00A3n.nn otherwise.
    /// </summary>
    private static string PenceCaption(int pence)
    {
        // For example, 99 gives "99p", 300 gives "£3", and 205 gives "£2.05": the remainder is
        // zero-padded to two digits.
        return pence < 100
            ? $"{pence}p"
            : pence % 100 == 0
                ? $"\u00a3{pence / 100}"
                : $"\u00a3{pence / 100}.{pence % 100:00}";
    }

    /// <summary>
    /// Brings up whatever the arguments asked for: the layout it was saved with, or the
    /// machine from its ROM. Missing halves say so in the status bar rather than failing
    /// the launch.
    /// </summary>
    private void ApplyStartupPlan()
    {
        // A bundle with its path takes precedence. A bare ROM is rendered only when there is no
        // bundle and the profile names a ROM path.
        if (_startup.Bundle is { } bundle && _startup.BundlePath is { } bundlePath)
        {
            RenderLayout(bundle, bundlePath);
            AddRecent(bundlePath);
        }
        else if (_host.Profile.RomPath.Length != 0)
        {
            RenderBareRom(_host.Profile);
            AddRecent(_host.Profile.RomPath);
        }

        // The startup notice is set after rendering, so the status bar shows it rather than
        // anything rendering reported.
        if (_startup.Notice is { } notice)
        {
            SetStatus(notice);
        }

        // The welcome card's "Start <machine>" button names the profile in effect.
        WelcomeShippedMachine.Content = $"Start {_host.Profile.Name}";
        // With no ROM path in the profile there is nothing to start, so the button is disabled.
        WelcomeShippedMachine.IsEnabled = _host.Profile.RomPath.Length != 0;
        RefreshWelcomeShippedMachine();
        UpdateMachineAvailability();
        if (_startup.ShowWelcome)
        {
            // The welcome card is shown last, after the machine-availability state it depends on
            // has been refreshed.
            ShowWelcome();
        }
    }

    private void OnMenuFileOpenLayout(object sender, RoutedEventArgs e) => OpenLayoutFromPicker();
    private void OnMenuFileOpenRom(object sender, RoutedEventArgs e) => OpenRomFromPicker();

    private void OpenLayoutFromPicker()
    {
        string? path = FileDialog.PickSingleFile(
            WindowHandle,
            LayoutsLocation.StartFolderFor(_settings, _layoutPath),
            new[] { ("Cabinet layout (*.dalvidex)", "*.dalvidex"), ("All files", "*.*") },
            "Open a cabinet layout");
        if (path != null)
        {
            OpenPath(path);
        }
    }

    private void OpenRomFromPicker()
    {
        string? path = FileDialog.PickSingleFile(
            WindowHandle,
            Path.GetDirectoryName(_host.Profile.RomPath)
                ?? CabinetProfileFactory.RepositoryRoot()
                ?? LayoutsLocation.Resolve(_settings),
            new[] { ("Pluto 6 program (*.s19)", "*.s19"), ("All files", "*.*") },
            "Open a ROM");
        if (path != null)
        {
            OpenPath(path);
        }
    }

    /// <summary>
    /// Opens a layout or ROM file. With no machine running, or when the file names a
    /// different ROM, the application restarts on the file; otherwise the file is shown
    /// in place and the running machine rebinds to its profile.
    /// </summary>
    private async void OpenPath(string path)
    {
        // The save prompt comes first: if the player declines, nothing is opened and the recent
        // list is left alone.
        if (!await PromptToSaveAsync(
            "Save the layout first?",
            "Opening another machine replaces the cabinet's face, and this one has changes "
            + "that have never been saved."))
        {
            return;
        }
        // A failure with no message from TryOpen falls back to a generic status naming the file.
        if (!StartupPlan.TryOpen(path, out StartupPlan? plan, out string? message) || plan is null)
        {
            SetStatus(message ?? $"Could not open {Path.GetFileName(path)}.");
            return;
        }
        // The path has opened, so it belongs in the recent list whether or not this
        // window can take the machine over as well.
        AddRecent(path);
        if (!_machineOpen)
        {
            // With no machine running there is nothing to rebind, so the file is always opened in
            // a new process.
            RelaunchWith(path);
            return;
        }
        // A file that pins a different ROM needs a fresh boot.
        if (!string.Equals(plan.Profile.RomSha256, _host.Profile.RomSha256, StringComparison.OrdinalIgnoreCase))
        {
            RelaunchWith(path);
            return;
        }

        HideWelcome();
        // The layout or bare ROM is redrawn in this window; the running host keeps going and is
        // rebound below.
        if (plan.Bundle is { } bundle && plan.BundlePath is { } bundlePath)
        {
            RenderLayout(bundle, bundlePath);
        }
        else
        {
            RenderBareRom(plan.Profile);
        }
        // The status bar names the layout now shown, as after a save that rebinds.
        UpdateRomIdentity();
        // The claim is taken before rebinding. The stats panel and the host both use the claim's
        // battery path rather than the profile's directly, and its IsScratch flag sets the session
        // mode.
        CabinetClaim claim = CabinetClaim.Take(plan.Profile.BatteryPath, plan.Profile.MachineStatePath);
        // The old lifetime is saved to its own file while the host still holds it; OnRenderFrame
        // attaches the panel to the new battery once the host has rebound.
        CabinetStatsPanel.SaveLifetime();
        _statsRebindBatteryPath = claim.BatteryPath;
        _host.RequestRebindScope(plan.Profile, claim);
        SetStatus($"Opened {plan.Profile.Name}.");
        ApplyScratchSession(claim.IsScratch);
    }

    /// <summary>
    /// Starts a fresh copy of the application on the given file and closes this window,
    /// so a different machine runs in its own process.
    /// </summary>
    private void RelaunchWith(string path)
    {
        // Relaunching needs the path of the running executable. Without it the status bar says so
        // and this window stays open.
        string? exe = Environment.ProcessPath;
        if (exe is null)
        {
            SetStatus("This build cannot relaunch itself, so the ROM cannot be changed.");
            return;
        }
        try
        {
            var process = new System.Diagnostics.Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = false,
                },
            };
            // ArgumentList passes the file as one argument, so a path with spaces reaches the new
            // process whole.
            process.StartInfo.ArgumentList.Add(path);
            process.Start();
        }
        catch (Exception error) when (
            error is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // On a start failure the method returns before closing, so the current window keeps
            // running.
            SetStatus($"Could not start a new cabinet: {error.Message}");
            return;
        }
        // The new process works from its own arguments; this one is spent.
        Close();
    }
}
