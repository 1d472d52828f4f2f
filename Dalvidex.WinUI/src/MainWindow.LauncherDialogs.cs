/*
 * Two launcher dialogs that MainWindow builds entirely in code: an arcade setup that tiles several
 * machines in a grid, and a logging setup that switches diagnostic channels and picks the log
 * folder and retention period. Each dialog follows the same steps. It seeds its controls from the
 * matching part of _settings, shows a ContentDialog on RootGrid.XamlRoot, and does nothing further
 * unless the primary button is pressed. On the primary button it writes the control values back
 * into settings and calls SaveSettings. After saving, the arcade path launches the chosen
 * machines, and the logging path re-initialises LogManager with the new channel settings.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalvidex.Core;
using Dalvidex.Layout.Modes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    private async Task OnVenueArcadeClick(object sender, RoutedEventArgs e)
    {
        // ShowAsync needs a XamlRoot to attach to, so before the window's content is loaded the
        // click is ignored rather than showing a dialog that cannot appear.
        if (RootGrid.XamlRoot == null)
        {
            return;
        }
        var candidates = LoadArcadeCandidates();
        // With nothing to choose from, a status message replaces the dialog.
        if (candidates.Count == 0)
        {
            SetStatus("No layouts were found to build an arcade from.");
            return;
        }
        // The work area and display scale are read once and captured by Refresh and the Fit
        // button, so every figure in the dialog uses the same screen measurements.
        var work = ArcadeWorkArea();
        var scale = ArcadeDisplayScale();
        var (suggestedColumns, suggestedRows) = ArcadeGrid.Suggest(work.Width, work.Height, scale);
        // A saved positive column or row count wins over the suggestion; zero or less in settings
        // falls back to ArcadeGrid.Suggest.
        var columnsBox = new NumberBox
        {
            Header = "Across",
            Minimum = 1,
            Maximum = 99,
            Value = _settings.ArcadeColumns > 0 ? _settings.ArcadeColumns : suggestedColumns,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 180
        };
        var rowsBox = new NumberBox
        {
            Header = "Down",
            Minimum = 1,
            Maximum = 99,
            Value = _settings.ArcadeRows > 0 ? _settings.ArcadeRows : suggestedRows,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 180
        };
        var fitButton = new Button { Content = "Fit to selection", VerticalAlignment = VerticalAlignment.Bottom };
        var gridRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        gridRow.Children.Add(columnsBox);
        gridRow.Children.Add(rowsBox);
        gridRow.Children.Add(fitButton);
        var anchorBox = new RadioButtons { Header = "Position on screen", MaxColumns = 3 };
        anchorBox.Items.Add("Left");
        anchorBox.Items.Add("Centre");
        anchorBox.Items.Add("Right");
        var currentAnchor = ArcadeGrid.ParseAnchor(_settings.ArcadeAnchor);
        // Maps the parsed anchor to a radio index: Left is 0, Right is 2, and anything else,
        // Centre included, is 1.
        anchorBox.SelectedIndex = currentAnchor == ArcadeAnchor.Left ? 0 : currentAnchor == ArcadeAnchor.Right ? 2 : 1;
        var autoplayCheck = new CheckBox { Content = "Start autoplay on every machine", IsChecked = _settings.ArcadeAutoplay };
        var soundCheck = new CheckBox { Content = "Launch with sound", IsChecked = _settings.ArcadeSound };
        var statsCheck = new CheckBox { Content = "Include the stats panel", IsChecked = _settings.ArcadeIncludeStats };
        var closeLauncherCheck = new CheckBox
        {
            Content = "Close this window once the arcade is up",
            IsChecked = _settings.ArcadeCloseLauncher
        };
        var machineList = new ListView { SelectionMode = ListViewSelectionMode.Multiple, ItemsSource = candidates, DisplayMemberPath = "DisplayName", MaxHeight = 260 };
        // Enabled only when a previous selection was remembered.
        var lastUsedButton = new Button { Content = "Last used", IsEnabled = _settings.ArcadeMachines.Count > 0 };
        var selectAllButton = new Button { Content = "Select all" };
        var clearButton = new Button { Content = "Clear" };
        var selectionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        selectionRow.Children.Add(selectAllButton);
        selectionRow.Children.Add(lastUsedButton);
        selectionRow.Children.Add(clearButton);
        var countText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var warnText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange) };
        var panel = new StackPanel { Spacing = 12, MinWidth = 540, Margin = new Thickness(0, 0, 16, 0) };
        panel.Children.Add(gridRow);
        panel.Children.Add(anchorBox);
        panel.Children.Add(autoplayCheck);
        panel.Children.Add(soundCheck);
        panel.Children.Add(statsCheck);
        panel.Children.Add(closeLauncherCheck);
        panel.Children.Add(new TextBlock { Text = "Machines (one process each):" });
        panel.Children.Add(selectionRow);
        panel.Children.Add(machineList);
        panel.Children.Add(countText);
        panel.Children.Add(warnText);
        var dialog = new ContentDialog
        {
            Title = "Arcade",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Launch",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        // Overrides the theme resource that caps ContentDialog width, so the 540-wide panel plus
        // margin fits without squeezing.
        dialog.Resources["ContentDialogMaxWidth"] = 740d;
        // Rebuilds the summary line from the current selection and grid size. Counts below 1 are
        // raised to 1, which keeps the divisions away from zero. For example, a 3840-wide work
        // area with 4 columns at scale 1.5 gives 3840 / 4 = 960, and 960 / 1.5 = 640 across; the
        // fraction is truncated by the int cast.
        void Refresh()
        {
            var chosen = machineList.SelectedItems.Count;
            var columns = Math.Max(1, ReadCount(columnsBox));
            var rows = Math.Max(1, ReadCount(rowsBox));
            var available = Math.Max(1, (int)((work.Width / columns) / scale));
            var lines = Math.Max(1, (int)((work.Height / rows) / scale));
            countText.Text = chosen + " selected  ·  "
                + available + " across by " + lines + " down per display  ·  " + (columns * rows) + " available";
        }
        void OnSizeChanged(object s, NumberBoxValueChangedEventArgs args)
        {
            Refresh();
        }
        void OnMachineChanged(object s, SelectionChangedEventArgs args)
        {
            Refresh();
        }
        // Handles both Checked and Unchecked. Unchecked hides the warning, and checked shows how
        // to leave the run once the launcher is gone.
        void OnCloseLauncherChanged(object s, RoutedEventArgs args)
        {
            if (!closeLauncherCheck.IsChecked.GetValueOrDefault())
            {
                warnText.Visibility = Visibility.Collapsed;
                return;
            }
            warnText.Text = "This window will not come back while the machines run. "
                + "Press Shift+Escape to close the whole run, and Ctrl+Alt+F to leave the full screen.";
            warnText.Visibility = Visibility.Visible;
        }
        columnsBox.ValueChanged += OnSizeChanged;
        rowsBox.ValueChanged += OnSizeChanged;
        machineList.SelectionChanged += OnMachineChanged;
        closeLauncherCheck.Checked += OnCloseLauncherChanged;
        closeLauncherCheck.Unchecked += OnCloseLauncherChanged;
        // Recomputes the suggestion from the same captured work area and scale. Setting both
        // Values raises ValueChanged, and that event refreshes the summary.
        fitButton.Click += delegate
        {
            var (across, down) = ArcadeGrid.Suggest(work.Width, work.Height, scale);
            columnsBox.Value = across;
            rowsBox.Value = down;
        };
        selectAllButton.Click += delegate
        {
            machineList.SelectAll();
        };
        // Reselects the remembered machines by bundle path, ignoring case. Remembered paths that
        // match no current candidate are skipped without notice.
        lastUsedButton.Click += delegate
        {
            var remembered = _settings.ArcadeMachines.ToHashSet(StringComparer.OrdinalIgnoreCase);
            machineList.SelectedItems.Clear();
            foreach (var machine in candidates)
            {
                if (remembered.Contains(machine.BundlePath))
                {
                    machineList.SelectedItems.Add(machine);
                }
            }
        };
        clearButton.Click += delegate
        {
            machineList.SelectedItems.Clear();
        };
        // Fills the summary once before showing, because no change event has fired yet.
        Refresh();
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // The counts are read again after the dialog closes, with the same floor of 1 that Refresh
        // applies.
        var columns = Math.Max(1, ReadCount(columnsBox));
        var rows = Math.Max(1, ReadCount(rowsBox));
        // Uses the same index mapping as before, so a missing selection (-1) launches centred.
        var anchor = anchorBox.SelectedIndex == 0 ? ArcadeAnchor.Left : anchorBox.SelectedIndex == 2 ? ArcadeAnchor.Right : ArcadeAnchor.Centre;
        // Can be empty: the dialog does not require any machine to be selected before Launch.
        var chosenMachines = machineList.SelectedItems.Cast<ArcadeCandidate>().ToList();
        var autoplay = autoplayCheck.IsChecked.GetValueOrDefault();
        var sound = soundCheck.IsChecked.GetValueOrDefault();
        var includeStats = statsCheck.IsChecked.GetValueOrDefault();
        var closeLauncher = closeLauncherCheck.IsChecked.GetValueOrDefault();
        _settings.ArcadeColumns = columns;
        _settings.ArcadeRows = rows;
        // Stored in lower case, for example "centre", which ParseAnchor reads back next time.
        _settings.ArcadeAnchor = anchor.ToString().ToLowerInvariant();
        _settings.ArcadeAutoplay = autoplay;
        _settings.ArcadeSound = sound;
        _settings.ArcadeIncludeStats = includeStats;
        _settings.ArcadeCloseLauncher = closeLauncher;
        // Only bundle paths are remembered; the Last used button matches on these paths.
        _settings.ArcadeMachines = chosenMachines.Select(machine => machine.BundlePath).ToList();
        // Settings are saved before launching, so the choices persist even if the launcher closes
        // straight after.
        SaveSettings();
        LaunchArcade(chosenMachines, columns, rows, anchor, autoplay, sound, includeStats);
        // Close runs only after LaunchArcade has been called, matching the warning shown when this
        // box is ticked.
        if (closeLauncher)
        {
            Close();
        }
    }

    async Task OnLoggingSettingsClick(object sender, RoutedEventArgs e)
    {
        // Changes go into the control values and the chosen folder and are applied to settings
        // only on Save, so Cancel leaves everything as it was.
        var settings = _settings.Logging;
        var autoplay = Channel("Autoplay decisions and presses", settings.Autoplay);
        var game = Channel("Game, stake, win, credit and bank movements", settings.Game);
        var sound = Channel("Mechanical sound events posted to the mixer", settings.Sound);
        var cctalk = Channel("ccTalk validator and hopper dialogue", settings.CcTalk);
        var reels = Channel("Reel movement starts and stops", settings.Reels);
        var errors = Channel("ROM device-error captures", settings.Errors);
        var channels = new StackPanel { Spacing = 2 };
        channels.Children.Add(new TextBlock { Text = "Channels", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        channels.Children.Add(autoplay);
        channels.Children.Add(game);
        channels.Children.Add(sound);
        channels.Children.Add(cctalk);
        channels.Children.Add(reels);
        channels.Children.Add(errors);
        // A null directory means the default location. The box shows DalvidexStorage.LogsDirectory in
        // that case, but null is still what gets saved.
        string? chosenDirectory = settings.Directory;
        var directoryBox = new TextBox
        {
            Header = "Log folder",
            Text = chosenDirectory ?? DalvidexStorage.LogsDirectory,
            IsReadOnly = true,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas")
        };
        var choose = new Button { Content = "Change..." };
        // Enabled only while a custom folder is chosen, since there is nothing to reset otherwise.
        var useDefault = new Button { Content = "Use default", IsEnabled = chosenDirectory != null };
        var open = new Button { Content = "Open folder" };
        // The folder buttons share LogFolderSettings, which keeps the box, the chosen folder and
        // the default button in step and reports a folder that cannot be chosen or opened.
        var logFolder = new LogFolderSettings { owner = this, chosenDirectory = chosenDirectory, directoryBox = directoryBox, useDefault = useDefault };
        choose.Click += logFolder.ChooseFolder;
        useDefault.Click += logFolder.UseDefaultFolder;
        open.Click += logFolder.OpenFolder;
        var location = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        location.Children.Add(choose);
        location.Children.Add(useDefault);
        location.Children.Add(open);
        var retention = new NumberBox
        {
            Header = "Keep logs for (days; 0 = forever)",
            Value = settings.RetentionDays,
            Minimum = 0,
            Maximum = 3650,
            SmallChange = 1,
            LargeChange = 7,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 260
        };
        var panel = new StackPanel { Spacing = 12, MinWidth = 540 };
        panel.Children.Add(new TextBlock
        {
            Text = "Each enabled channel writes timestamped text to a daily file. "
                + "Changes apply immediately. All channels are off by default.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85
        });
        panel.Children.Add(channels);
        panel.Children.Add(directoryBox);
        panel.Children.Add(location);
        panel.Children.Add(retention);
        panel.Children.Add(new TextBlock
        {
            Text = "Retention only removes DALVIDEX's dated channel files. crash.log, per-process session-state files and activity.db are not pruned here.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12
        });
        // Save is disabled when settings are read-only, so the dialog still shows the values but
        // cannot change them.
        var dialog = new ContentDialog
        {
            Title = "Logging",
            Content = new ScrollViewer { Content = panel, MaxHeight = 580, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = !SettingsAreReadOnly,
            XamlRoot = RootGrid.XamlRoot
        };
        dialog.Resources["ContentDialogMaxWidth"] = 640d;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        settings.Autoplay = autoplay.IsChecked.GetValueOrDefault();
        settings.Game = game.IsChecked.GetValueOrDefault();
        settings.Sound = sound.IsChecked.GetValueOrDefault();
        settings.CcTalk = cctalk.IsChecked.GetValueOrDefault();
        settings.Reels = reels.IsChecked.GetValueOrDefault();
        settings.Errors = errors.IsChecked.GetValueOrDefault();
        settings.Directory = logFolder.chosenDirectory;
        // A cleared NumberBox reports NaN, and in that case the previous retention is kept.
        // Otherwise the value is truncated, so 7.9 becomes 7 days.
        settings.RetentionDays = double.IsNaN(retention.Value) ? settings.RetentionDays : (int)retention.Value;
        SaveSettings();
        // Re-initialises logging from the saved settings so that enabled channels, folder and
        // retention take effect without a restart. The menu indicator is then updated to match.
        LogManager.Initialise(settings);
        UpdateLoggingMenuIndicator();
        SetStatus("Logging settings saved and applied.");
    }
}
