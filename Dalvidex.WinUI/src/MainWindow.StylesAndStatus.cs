/*
 * Handles cabinet style edits, the statistics dock, the status bar and the toolbar commands of the
 * main window. Every style edit follows the same path: keep the manifest from before the change,
 * reset the edit model to the new manifest, push a ManifestReplaceAction holding both manifests
 * onto the undo stack, then redraw the layout, the style chrome, the element list, the property
 * dock and the menus. The statistics panels are driven from the per-frame rendering callback. Each
 * frame rebuilds the per-station panels only when the set of claimed stations has changed, then
 * gives each panel its own board's figures. Autoplay is set per station when a station list exists
 * and globally otherwise, and each setter keeps the host, the toolbar toggle and the menu item in
 * step. Toolbar overflow refreshes are merged into one pass queued on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.WinUI
{
    /// <summary>
    /// The application window: its toolbar, status bar, statistics panels
    /// and cabinet style editing.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        private void OnSkinSelectorChanged(object sender, SelectionChangedEventArgs e)
        {
            // While _suppressSkinSelector is set, selection changes are ignored, and so are items
            // whose Tag is not a string.
            if (_suppressSkinSelector ||
                SkinSelector.SelectedItem is not ComboBoxItem { Tag: string tag })
            {
                return;
            }

            // A tag that parses as a Guid names a style; any other string passes a null id to
            // SwitchActiveSkin.
            var skinId = Guid.TryParse(tag, out var guid) ? (Guid?)guid : null;
            SwitchActiveSkin(skinId, true);
        }

        /// <summary>
        /// Runs only in edit mode with a loaded model. The dialog's StyleManager applies each
        /// duplicate, rename and delete at once, as its own undoable style edit, and hands Import
        /// and the photo skin on to their own commands.
        /// </summary>
        private async void OnMenuManageCabinetStyles(object sender, RoutedEventArgs e)
        {
            if (!_editMode || _editModel is null)
            {
                return;
            }

            var manager = new StyleManager
            {
                owner = this,
                styles = new ListView { SelectionMode = ListViewSelectionMode.Single, MinHeight = 150, MaxHeight = 260 },
                name = new TextBox { Header = "Style name" },
                rename = new Button { Content = "Rename" },
                delete = new Button { Content = "Delete" },
                message = new TextBlock { TextWrapping = TextWrapping.Wrap },
            };
            var duplicate = new Button { Content = "Duplicate" };
            var import = new Button { Content = "Import skin..." };
            var fromImage = new Button { Content = "Add photo skin from image..." };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { duplicate, manager.rename, manager.delete, import } };
            manager.dialog = new ContentDialog
            {
                Title = "Manage cabinet styles",
                Content = new StackPanel { Spacing = 12, Children = { manager.styles, manager.name, buttons, fromImage, manager.message } },
                CloseButtonText = "Done",
                XamlRoot = Content.XamlRoot,
            };
            manager.styles.SelectionChanged += manager.OnSelectionChanged;
            duplicate.Click += manager.Duplicate;
            manager.rename.Click += manager.Rename;
            manager.delete.Click += manager.Delete;
            import.Click += manager.ImportSkin;
            fromImage.Click += manager.AddPhotoSkin;
            manager.Reload();
            await manager.dialog.ShowAsync();
        }

        /// <summary>
        /// Builds a new cabinet style named after a picked image file and makes it the active
        /// style. The work is done through ApplySkinManifestEdit, so a single undo removes it.
        /// </summary>
        private void AddPhotoSkinFromImage()
        {
            if (!_editMode || _editModel is null)
            {
                return;
            }

            var before = _editModel.ToManifest();
            var backdrops = before.Elements.OfType<BackgroundElement>().ToList();
            // The target is the selected BackgroundElement, else the backdrop on the board being
            // worked on, else the only backdrop when there is exactly one. For example, with two
            // backdrops, neither selected nor on the working board, the target is null and only a
            // status message results.
            var capture = new BackdropSkinCapture { owner = this };
            var target = backdrops.FirstOrDefault(b => b.Id == SelectedElementId)
                ?? backdrops.FirstOrDefault(capture.IsOnWorkingBoard)
                ?? (backdrops.Count == 1 ? backdrops[0] : null);
            if (target is null)
            {
                // With no backdrops the user is asked to insert one; with several but none
                // selected, the message names the working board.
                SetStatus(backdrops.Count == 0
                    ? "Insert a background first; a photo skin needs a backdrop to dress."
                    : BoardLabel(WorkingBoard()) + " has no backdrop of its own to carry the photo.");
                return;
            }

            // A cancelled pick returns before anything changes.
            if (!TryPickArtwork(out var assetPath))
            {
                return;
            }

            // The new style copies the background colour and captures each element as the style
            // now in effect shows it, so switching to it starts from the look already on screen,
            // except that the target backdrop shows the picked photo, filling its box.
            capture.target = target;
            capture.assetPath = assetPath;
            var portrait = CabinetSkinVisuals.Resolve(before, _activeSkinId);
            var name = UniqueStyleName(before, Path.GetFileNameWithoutExtension(assetPath));
            var added = new CabinetSkin
            {
                Id = Guid.NewGuid(),
                Name = name,
                BackgroundColour = portrait.BackgroundColour,
                Overrides = portrait.Elements
                    .Select(capture.Capture)
                    .ToList()
            };
            // The record copy appends the new skin to a new list, so the before manifest stays
            // intact for undo.
            var after = before with { Skins = [.. before.Skins, added] };
            ApplySkinManifestEdit(before, after,
                $"Added cabinet style {name} from the photo.");
            // The switch comes after the edit, so the new id already exists in the model it is
            // looked up in.
            SwitchActiveSkin(added.Id, true);
        }

        /// <summary>
        /// Trims the stem and falls back to "Photo skin" when nothing is left. Names are compared
        /// ignoring case, and numbering starts at 2. Example: with "Beach" and "beach 2" present,
        /// "Beach" is taken, "Beach 2" matches "beach 2", and the result is "Beach 3".
        /// </summary>
        private static string UniqueStyleName(LayoutManifest manifest, string stem)
        {
            var trimmed = stem.Trim();
            var baseName = trimmed.Length > 0 ? trimmed : "Photo skin";
            bool Taken(string candidate)
            {
                return manifest.Skins.Any(skin =>
                    string.Equals(skin.Name, candidate, StringComparison.OrdinalIgnoreCase));
            }

            if (!Taken(baseName))
            {
                return baseName;
            }

            var suffix = 2;
            while (Taken($"{baseName} {suffix}"))
            {
                suffix++;
            }

            return $"{baseName} {suffix}";
        }

        /// <summary>
        /// Shared path for style edits that already have a before and an after manifest. When the
        /// two are equal, nothing is reset, no undo entry is pushed and no status is shown.
        /// </summary>
        private void ApplySkinManifestEdit(LayoutManifest before, LayoutManifest after, string status)
        {
            if (_editModel is null || before == after)
            {
                return;
            }

            // The model takes the new manifest before anything is redrawn, so every view rebuilt
            // below reads the edited state.
            _editModel.ResetTo(after);
            _undo.Push(new ManifestReplaceAction(_editModel, before, after));
            MarkDirty();
            RenderWorkingLayout();
            RebuildCabinetStyleChrome();
            RebuildElementList();
            UpdatePropertyDock();
            UpdateEditMenuState();
            SetStatus(status);
        }

        /// <summary>
        /// Falls back to "Base" whenever Find returns no style for the id.
        /// </summary>
        private static string StyleName(LayoutManifest manifest, Guid? skinId)
        {
            return CabinetSkinVisuals.Find(manifest, skinId)?.Name ?? "Base";
        }

        /// <summary>
        /// Paired with ReleaseStatsPanel. CompositionTarget.Rendering is a static event, so
        /// OnRenderFrame keeps firing for this window until it is removed there.
        /// </summary>
        private void RegisterStatsPanel()
        {
            CabinetStatsPanel.AttachMachine(_host.BatterySramPath);
            CabinetStatsPanel.ClearSessionRequested += OnClearSessionRequested;
            MenuStatsPanel.IsChecked = _settings.ShowStatsPanel;
            StatsPanelToggle.IsChecked = _settings.ShowStatsPanel;

            ActiveBoardChanged += OnActiveBoardChanged;
            // Builds the station panels at once from the stations already claimed. OnRenderFrame
            // rebuilds them again whenever the claims change.
            RebuildStationStatsPanels();
            ApplyStatsPanelVisibility();
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRenderFrame;
        }

        private void ReleaseStatsPanel()
        {
            // The frame callback is removed before lifetime figures are saved, so no further
            // updates arrive after the save.
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRenderFrame;
            ActiveBoardChanged -= OnActiveBoardChanged;
            CabinetStatsPanel.SaveLifetime();
        }

        private void OnActiveBoardChanged(object? sender, EventArgs e)
        {
            ShowStationStats(ActiveBoard);
        }

        /// <summary>
        /// While _statsOverride holds a value, the choice is kept only in that override and is not
        /// written to settings. Otherwise it is stored in _settings and saved.
        /// </summary>
        private void SetStatsPanelShown(bool on)
        {
            if (_statsOverride is not null)
            {
                _statsOverride = on;
                MenuStatsPanel.IsChecked = on;
                StatsPanelToggle.IsChecked = on;
                ApplyStatsPanelVisibility();
                return;
            }

            _settings.ShowStatsPanel = on;
            MenuStatsPanel.IsChecked = on;
            StatsPanelToggle.IsChecked = on;
            ApplyStatsPanelVisibility();
            SaveSettings();
        }

        private bool StatsPanelWanted
        {
            // A non-null override wins over the saved setting.
            get { return _statsOverride ?? _settings.ShowStatsPanel; }
        }

        /// <summary>
        /// Focuses a station's own statistics.
        /// </summary>
        public void ShowStationStats(int board)
        {
            // Boards without a station panel are ignored, and so is reselecting the current board,
            // which avoids a needless visibility pass.
            if (!_stationStatsBoards.Contains(board) || _selectedStatsBoard == board) { return; }
            _selectedStatsBoard = board;
            ApplyStatsPanelVisibility();
        }

        private void ApplyStatsPanelVisibility()
        {
            // Edit mode always hides the dock, whatever the user asked for.
            var on = StatsPanelWanted && !_editMode;
            StatsDockHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            CabinetStatsPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            StatsDockSplitter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // _stationStatsPanels and _stationStatsBoards are parallel lists, so index i pairs a
            // panel with its board. Only the selected board's panel is shown.
            for (var i = 0; i < _stationStatsPanels.Count; i++)
            {
                _stationStatsPanels[i].Visibility = on && _stationStatsBoards[i] == _selectedStatsBoard ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private void ApplyStatsDockWidth(double width)
        {
            // The width is capped at the host's MaxWidth. Panels created later take
            // _statsDockWidth when they are built.
            _statsDockWidth = Math.Min(width, StatsDockHost.MaxWidth);
            CabinetStatsPanel.DockWidth = _statsDockWidth;
            foreach (var panel in _stationStatsPanels)
            {
                panel.DockWidth = _statsDockWidth;
            }
        }

        /// <summary>
        /// The continuous read-out's refresh, run on every presented frame.
        /// </summary>
        private void OnRenderFrame(object? sender, object e)
        {
            // Read before the snapshot: once the host shows the new battery, no snapshot of the
            // old session follows.
            if (_statsRebindBatteryPath is { } battery && battery == _host.BatterySramPath)
            {
                CabinetStatsPanel.AttachMachine(battery);
                _statsRebindBatteryPath = null;
            }
            // Frames are skipped after close and whenever the host has no snapshot to give.
            if (_closed || !_host.TryGetSnapshot(out var snapshot) || snapshot is null)
            {
                return;
            }

            // Called every frame, but it returns early unless the claimed stations changed.
            RebuildStationStatsPanels();
            // On the first frame with a snapshot, the panel for the active board is selected once.
            if (!_statsFollowedInitialSeat)
            {
                _statsFollowedInitialSeat = true;
                ShowStationStats(ActiveBoard);
            }

            // With no stations, the cabinet panel shows the whole machine's figures. With
            // stations, it shows only the top box and each station panel gets its own board's
            // figures.
            if (_stationStatsPanels.Count == 0)
            {
                CabinetStatsPanel.Update(snapshot);
                return;
            }

            for (var i = 0; i < _stationStatsPanels.Count; i++)
            {
                _stationStatsPanels[i].UpdateBoard(snapshot, StatsForBoard(snapshot, _stationStatsBoards[i]));
            }
            CabinetStatsPanel.UpdateTopBox(snapshot);
        }
        /// <summary>
        /// Linear search over the snapshot's boards. A board absent from the snapshot gets the
        /// Empty accounting instead of a null.
        /// </summary>
        private static Dalvidex.Core.Soak.CabinetAccountingSnapshot StatsForBoard(CabinetSnapshot snapshot, int board)
        {
            foreach (var candidate in snapshot.Boards)
            {
                if (candidate.Board == board)
                {
                    return candidate.Stats;
                }
            }

            return Dalvidex.Core.Soak.CabinetAccountingSnapshot.Empty;
        }

        private void RebuildStationStatsPanels()
        {
            var stations = _host.ClaimedStations;
            // The key encodes each station's board and machine in claim order. For example, boards
            // 0 and 1 running machines A and B give "0:A|1:B", and any change to that order or set
            // forces a rebuild.
            var key = string.Join('|', stations.Select(station => $"{station.Profile.Board}:{station.BatteryPath}"));
            if (key == _stationStatsKey) { return; }
            _stationStatsKey = key;

            // Old panels save their lifetime figures and drop the clear-session handler before
            // they leave the visual tree.
            foreach (var panel in _stationStatsPanels)
            {
                panel.SaveLifetime();
                panel.ClearSessionRequested -= OnClearSessionRequested;
                StatsDockHost.Children.Remove(panel);
            }
            _stationStatsPanels.Clear();
            _stationStatsBoards.Clear();
            CabinetStatsPanel.SiblingPanels.Clear();
            _selectedStatsBoard = -1;
            // With no stations, the cabinet panel takes row 1. Otherwise it moves to row 0 and the
            // station panels share row 1, where only the selected one is visible.
            Grid.SetRow(CabinetStatsPanel, stations.Count == 0 ? 1 : 0);

            if (stations.Count == 0)
            {
                CabinetStatsPanel.ShowStandardContent();
                CabinetStatsPanel.BoardCaption = null;
                ApplyStatsPanelVisibility();
                return;
            }

            CabinetStatsPanel.ShowTopBoxContent();
            CabinetStatsPanel.BoardCaption = null;
            // Captions count from 1 in claim order. Each panel starts collapsed, and
            // ApplyStatsPanelVisibility below shows the selected one.
            for (var index = 0; index < stations.Count; index++)
            {
                var (profile, batteryPath) = stations[index];
                var panel = new Dalvidex.WinUI.Controls.StatsPanel
                {
                    BoardCaption = $"STATION {index + 1}",
                    Visibility = Visibility.Collapsed,
                    DockWidth = _statsDockWidth
                };
                panel.AttachMachine(batteryPath);
                panel.ClearSessionRequested += OnClearSessionRequested;
                Grid.SetRow(panel, 1);
                StatsDockHost.Children.Add(panel);
                _stationStatsPanels.Add(panel);
                _stationStatsBoards.Add(profile.Board);
                CabinetStatsPanel.SiblingPanels.Add(panel);
            }

            // The active board is preferred; if it has no panel, the first station's panel is
            // selected.
            _selectedStatsBoard = _stationStatsBoards.Contains(ActiveBoard) ? ActiveBoard : _stationStatsBoards[0];
            ApplyStatsPanelVisibility();
        }

        /// <summary>
        /// Shared by the cabinet panel and every station panel. It clears only the host's session
        /// figures.
        /// </summary>
        private void OnClearSessionRequested(object? sender, EventArgs e)
        {
            _host.ClearSessionStats();
            SetStatus("Session figures cleared. The machine's own meters are untouched.");
        }

        private void SetStatus(string message)
        {
            StatusText.Text = message;
        }

        private void UpdateStatusBar(CabinetSnapshot snapshot)
        {
            // A boot counts as stalled once the cycle count passes StalledBootCycles without
            // BootComplete. Until then the text reads "Booting".
            var stalledInBoot = !snapshot.BootComplete
                && snapshot.Cycles > StalledBootCycles;

            RunStateText.Text = snapshot.BootComplete
                ? (snapshot.Paused ? "Paused" : snapshot.Fast ? "Running fast" : "Running")
                : (snapshot.Paused ? "Boot paused"
                    : stalledInBoot ? "Stopped during boot" : "Booting");
            // The tooltip clears once boot completes. Before that it shows the error message, or
            // BootGate when there is none, and a stalled boot adds an explanation.
            ToolTipService.SetToolTip(RunStateText, snapshot.BootComplete
                ? null
                : stalledInBoot
                    ? (snapshot.ErrorMessage ?? snapshot.BootGate)
                      + ". The machine is still running and the window is live, "
                      + "but it has not reached a playable state."
                    : snapshot.ErrorMessage ?? snapshot.BootGate);
            RateText.Text = $"{snapshot.EmulatedMhz:F2} MHz";
            InstructionText.Text = $"{snapshot.Instructions:N0} instructions";
            PcText.Text = $"PC 0x{snapshot.ProgramCounter:X8}";

            // The reel summary stays blank when no reels are driven.
            ReelSummaryText.Text = snapshot.DrivenReelCount == 0
                ? string.Empty
                : $"{snapshot.HomedReelCount} / {snapshot.DrivenReelCount} homed | "
                    + $"failure loop {snapshot.ReelFailureLoopCount:N0}";

            CcTalkText.Text = "ccTalk coin " + (snapshot.CoinAcceptorOk ? "OK" : "...")
                + " | hopper " + (snapshot.HopperOk ? "OK" : "...");
            // Once any coin has been refused, the coin counts replace the credit and bank
            // read-out.
            CreditText.Text = snapshot.CoinsRejected > 0L
                ? $"coins {snapshot.CoinsAccepted} taken, {snapshot.CoinsRejected} refused (not trading)"
                : "credit " + Pounds(snapshot.Stats.CreditPence)
                    + " | bank " + Pounds(snapshot.Stats.BankPence);

            // A link notice is posted only when it changes, so an unchanged notice does not
            // overwrite newer status text on each update. A change to null or empty is remembered
            // but not shown.
            if (snapshot.LinkNotice != _reportedLinkNotice)
            {
                _reportedLinkNotice = snapshot.LinkNotice;
                if (!string.IsNullOrEmpty(_reportedLinkNotice))
                {
                    SetStatus(_reportedLinkNotice);
                }
            }

            UpdateStableLight(snapshot);
        }

        /// <summary>
        /// Splits whole pence into pounds and pence. Example: 123456 gives 1234 with digit grouping
        /// and 56 padded to two digits, so the text is £1,234.56 (the group separator follows the
        /// current culture).
        /// </summary>
        private static string Pounds(int pence) => $"\u00A3{pence / 100:N0}.{Math.Abs(pence % 100):00}";

        /// <summary>
        /// The "Stable" liveness traffic light: amber while the cabinet has not
        /// finished booting, red on a fault, green once it has booted.
        /// </summary>
        private void UpdateStableLight(CabinetSnapshot snapshot)
        {
            // The brushes are looked up once and then cached.
            _stableOk ??= ResourceBrush("SuccessBrush");
            _stableBusy ??= ResourceBrush("WarningBrush");
            _stableBad ??= ResourceBrush("ErrorBrush");
            // A fault takes precedence over the boot state.
            if (snapshot.ErrorMessage is not null || snapshot.State == CabinetRunState.Error)
            {
                StableLight.Fill = _stableBad;
                StableText.Text = "Fault";
                return;
            }

            StableLight.Fill = snapshot.BootComplete ? _stableOk : _stableBusy;
            StableText.Text = snapshot.BootComplete ? "Stable" : "Booting";
        }

        private void ReportRamDump()
        {
            var path = _host.LastRamDumpPath;
            // Each new path is reported once. The ordinal comparison with the last reported path
            // stops the same dump from being announced again on every call.
            if (path is null || string.Equals(path, _reportedRamDumpPath, StringComparison.Ordinal))
            {
                return;
            }

            _reportedRamDumpPath = path;
            // A value beginning "RAM dump failed" is an error message carried in the same
            // property, so it is shown as it stands and nothing is revealed.
            if (path.StartsWith("RAM dump failed", StringComparison.Ordinal))
            {
                SetStatus(path);
                return;
            }

            SetStatus("RAM dumped to " + path);
            RevealRamDump(path);
        }

        private void UpdateRomIdentity()
        {
            var identity = RomIdentity;
            if (identity is null)
            {
                StatusRomText.Text = "No machine open";
                return;
            }

            // The layout name and a separator appear only when the name is non-empty.
            var layoutName = _layout?.Name is { Length: > 0 } name ? name + " | " : string.Empty;
            // Shows the ROM file name followed by the first 12 characters of its SHA-256.
            StatusRomText.Text = layoutName + identity.Value.Name + " "
                + identity.Value.Sha256[..12];
        }

        internal static (string Name, string Path, string Sha256, string CompactFlashRoot)? RomIdentity
        {
            get
            {
                // Read through the static Instance, so this is null when there is no window
                // instance, no profile or an empty RomPath.
                var profile = Instance?.MachineProfile;
                if (profile is null || profile.RomPath.Length == 0)
                {
                    return null;
                }

                return (System.IO.Path.GetFileName(profile.RomPath),
                    profile.RomPath, profile.RomSha256, profile.CompactFlashRoot);
            }
        }

        // ---- toolbar ------------------------------------------------------

        private void OnResetClick(object sender, RoutedEventArgs e)
        {
            ResetMachine();
        }

        private void OnClearRamClick(object sender, RoutedEventArgs e)
        {
            ClearMachineRam();
        }

        private void OnTurboToggled(object sender, RoutedEventArgs e)
        {
            SetTurbo(TurboToggle.IsChecked == true);
        }

        private void OnPauseToggled(object sender, RoutedEventArgs e)
        {
            SetPaused(PauseToggle.IsChecked == true);
        }

        private void OnAutoplayToggled(object sender, RoutedEventArgs e)
        {
            SetActiveStationAutoplay(AutoplayToggle.IsChecked == true);
        }

        private void OnMenuAutoplayToggled(object sender, RoutedEventArgs e)
        {
            SetActiveStationAutoplay(MenuAutoplay.IsChecked);
        }

        private void OnSoundToggled(object sender, RoutedEventArgs e)
        {
            SetSoundOn(SoundToggle.IsChecked == true);
        }


        private void OnStatsPanelToggled(object sender, RoutedEventArgs e)
        {
            SetStatsPanelShown(StatsPanelToggle.IsChecked == true);
        }

        private void OnHideToolbarClick(object sender, RoutedEventArgs e)
        {
            SetToolbarShown(false);
        }

        /// <summary>
        /// Power-cycles the board, releasing held inputs and leaving turbo,
        /// pause and autoplay off.
        /// </summary>
        private void ResetMachine()
        {
            // Turbo, pause and autoplay are switched off through their setters, so the controls
            // match the host before the reset is requested.
            SetTurbo(false);
            SetPaused(false);
            SetAutoplay(false);
            ReleaseHeldInputs();
            _host.RequestReset();
            SetStatus("Power-cycling the board.");
        }

        /// <summary>
        /// Clears the machine's RAM and reboots it, so it runs its
        /// commissioning again. As with a reset, held buttons do not survive it.
        /// </summary>
        private void ClearMachineRam()
        {
            // Follows the same steps as ResetMachine, and also calls ResetLifetime on the cabinet
            // panel before the RAM clear is requested.
            SetTurbo(false);
            SetPaused(false);
            SetAutoplay(false);
            ReleaseHeldInputs();
            CabinetStatsPanel.ResetLifetime();
            _host.RequestRamClear();
            SetStatus("Clearing RAM and rebooting; the machine will run its commissioning again.");
        }

        private void SetTurbo(bool on)
        {
            // The host is updated first, then both the toolbar toggle and the menu item, so the
            // two controls always agree.
            _host.Fast = on;
            TurboToggle.IsChecked = on;
            MenuTurbo.IsChecked = on;
        }

        private void SetPaused(bool on)
        {
            _host.Paused = on;
            PauseToggle.IsChecked = on;
            MenuPause.IsChecked = on;
        }

        private void SetAutoplay(bool on)
        {
            // Turning autoplay on retires a lingering "Autoplay stopped" notice.
            if (on && string.Equals(NoticeBar.Title?.ToString(), "Autoplay stopped", StringComparison.Ordinal))
            {
                NoticeBar.IsOpen = false;
            }

            _host.Autoplay = on;
            SyncAutoplayControls();
        }

        private int AutoplayControlBoard
        {
            get
            {
                // When stations exist but the active board is not one of them, the first station
                // is controlled. Example: with stations [2, 3] and board 0 active, board 2 is
                // controlled.
                if (_autoplayStations.Count != 0 && !_autoplayStations.Contains(ActiveBoard))
                {
                    return _autoplayStations[0];
                }

                return ActiveBoard;
            }
        }

        private bool IsSeatAutoplayOn(int board)
        {
            // A station is on only when global autoplay and its own per-board flag are both on.
            return _host.Autoplay && _host.IsAutoplayOn(board);
        }

        /// <summary>
        /// Whether autoplay is on for the station this window controls.
        /// </summary>
        private bool IsActiveStationAutoplayOn
        {
            get { return IsSeatAutoplayOn(AutoplayControlBoard); }
        }

        private void ToggleActiveStationAutoplay()
        {
            SetActiveStationAutoplay(!IsActiveStationAutoplayOn);
        }

        private void SetActiveStationAutoplay(bool on)
        {
            // With no station list, this falls back to the single global switch.
            if (_autoplayStations.Count == 0)
            {
                SetAutoplay(on);
                return;
            }

            SetStationAutoplay(AutoplayControlBoard, on);
        }

        /// <summary>
        /// Turns autoplay on or off for one station. Turning it on while
        /// autoplay is off everywhere leaves the other stations off.
        /// </summary>
        internal void SetStationAutoplay(int board, bool on)
        {
            // Turning one station on while autoplay is off globally first clears every other
            // station, so enabling the global flag does not wake seats that were left on.
            if (on && !_host.Autoplay)
            {
                foreach (var candidate in _autoplayStations)
                {
                    _host.SetAutoplay(candidate, candidate == board);
                }

                SetAutoplay(true);
            }

            _host.SetAutoplay(board, on);
            // The boards with autoplay off are saved to settings, so the per-station choice
            // persists.
            _settings.AutoplayOffBoards = _host.AutoplayOffBoards.ToList();
            SaveSettings();
            SyncAutoplayControls();
            // The status uses a 1-based player number. Boards outside the station list get no
            // message.
            var index = _autoplayStations.IndexOf(board);
            if (index >= 0)
            {
                SetStatus(
                    $"Autoplay is {(on ? "on" : "off")} at player {index + 1} of {_autoplayStations.Count}. "
                    + "Tab and Shift+Tab move between them.");
            }
        }

        private void SyncAutoplayControls()
        {
            var on = IsActiveStationAutoplayOn;
            AutoplayToggle.IsChecked = on;
            MenuAutoplay.IsChecked = on;
            // The menu text names the controlled player when the board is in the station list.
            var index = _autoplayStations.IndexOf(AutoplayControlBoard);
            MenuAutoplay.Text = index < 0 ? "Autoplay" : $"Autoplay (Player {index + 1})";
            foreach (var item in MenuAutoplayStations.Items.OfType<ToggleMenuFlyoutItem>())
            {
                // Only items tagged with an int board are synced.
                if (item.Tag is not int board)
                {
                    continue;
                }

                item.IsChecked = IsSeatAutoplayOn(board);
            }
        }

        /// <summary>Builds one explicit menu item per worker station, in game order.</summary>
        private void RebuildStationAutoplayMenu(IReadOnlyList<int> stations)
        {
            _autoplayStations.Clear();
            _autoplayStations.AddRange(stations);
            MenuAutoplayStations.Items.Clear();
            MenuAutoplayStations.Visibility = stations.Count == 0
                ? Visibility.Collapsed : Visibility.Visible;
            for (var i = 0; i < stations.Count; i++)
            {
                // board is declared inside the loop, so each item's click handler captures its own
                // board.
                var board = stations[i];
                var item = new ToggleMenuFlyoutItem
                {
                    Text = $"Player {i + 1}",
                    Tag = board,
                    IsChecked = IsSeatAutoplayOn(board)
                };
                item.Click += (sender, _) =>
                    SetStationAutoplay(board, ((ToggleMenuFlyoutItem)sender).IsChecked);
                MenuAutoplayStations.Items.Add(item);
            }
            // Removing the handler before adding it keeps a single subscription however often the
            // menu is rebuilt.
            ActiveBoardChanged -= OnActiveBoardChangedForAutoplay;
            ActiveBoardChanged += OnActiveBoardChangedForAutoplay;
            SyncAutoplayControls();
        }

        private void OnActiveBoardChangedForAutoplay(object? sender, EventArgs e)
        {
            SyncAutoplayControls();
        }

        private void SetSoundOn(bool on)
        {
            _host.Muted = !on;
            SoundToggle.IsChecked = on;
            MenuSound.IsChecked = on;
        }

        private void ToggleSound()
        {
            // Passing Muted turns sound on when it is muted and off when it is not.
            SetSoundOn(_host.Muted);
        }

        private void InitialiseToolbarOverflow()
        {
            // Separators are kept in the canonical order but are not tracked as commands.
            foreach (var child in LeftCommandStrip.Children.OfType<FrameworkElement>())
            {
                _toolbarCanonicalItems.Add(child);
                if (child is AppBarSeparator)
                {
                    continue;
                }

                _toolbarCommands.Add(child);
                // Records each command's own visibility, so the overflow logic can tell a
                // command's own hidden state from a move it made itself.
                _toolbarModeVisibility[child] = child.Visibility == Visibility.Visible;
                child.RegisterPropertyChangedCallback(
                    UIElement.VisibilityProperty,
                    OnToolbarCommandVisibilityChanged);
                if (child is ButtonBase button)
                {
                    button.Click += OnToolbarOverflowCommandClick;
                }
            }

            LeftToolbarGroup.SizeChanged += OnLeftToolbarGroupSizeChanged;
            // Refresh requests made before this point are dropped, so one refresh is queued here.
            _toolbarOverflowReady = true;
            QueueToolbarOverflowRefresh();
        }

        private void OnLeftToolbarGroupSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Clips the group to its own bounds, so commands wider than the space do not draw past
            // it.
            LeftToolbarGroup.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
            {
                Rect = new Windows.Foundation.Rect(0d, 0d,
                    LeftToolbarGroup.ActualWidth, LeftToolbarGroup.ActualHeight)
            };
            QueueToolbarOverflowRefresh();
        }

        private void OnToolbarCommandVisibilityChanged(DependencyObject sender, DependencyProperty property)
        {
            // Our own overflow moves write Visibility too; tracking those writes
            // would mistake a demoted command for its own mode and thrash.
            if (_toolbarOverflowWritingVisibility
                || sender is not FrameworkElement element)
            {
                return;
            }

            _toolbarModeVisibility[element] = element.Visibility == Visibility.Visible;
            QueueToolbarOverflowRefresh();
        }

        private void OnToolbarOverflowCommandClick(object sender, RoutedEventArgs e)
        {
            // A command chosen from the overflow sheet closes the sheet.
            if (sender is FrameworkElement { Parent: var parent } && parent == ToolbarOverflowPanel)
            {
                ToolbarOverflowButton.Flyout?.Hide();
            }
        }

        private void QueueToolbarOverflowRefresh()
        {
            if (!_toolbarOverflowReady || _toolbarOverflowRefreshQueued)
            {
                return;
            }

            // Coalesces many size and visibility changes into one queued refresh. The flag is
            // cleared before refreshing, so changes made during the refresh can queue another.
            _toolbarOverflowRefreshQueued = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                _toolbarOverflowRefreshQueued = false;
                RefreshToolbarOverflow();
            });
        }
    }
}
