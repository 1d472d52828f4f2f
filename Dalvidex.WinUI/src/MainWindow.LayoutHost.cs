/*
 * Puts a machine's layout on screen and keeps the main window's surroundings in step with it. A
 * loaded bundle or a bare machine profile both end in AdoptLayout: the bundle supplies its
 * artwork, and the profile gets a generated placeholder with no file behind it. Every change to
 * the recent-files list goes through the same sequence of settings save, File menu rebuild and
 * Start page refresh, so the list looks the same everywhere. Board fitment overrides are written
 * back into the open layout file and then applied to the host. Reel-symbol artwork edits go
 * through the edit model and the shared undo stack. Rewind, autoplay and scratch-session state is
 * read from _host and shown in menus, the notice bar and the status line.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Core.Reels;
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// The bundle's artwork is unpacked before adoption and passed in with the raw asset bytes.
    /// Hotfix corrections are reported only after the layout has been adopted.
    /// </summary>
    private void RenderLayout(LayoutBundle bundle, string path)
    {
        AdoptLayout(bundle.Manifest, bundle.Assets, UnpackArtwork(bundle), path);
        ReportLayoutCorrections(bundle.Hotfix);
    }

    /// <summary>
    /// Builds a manifest in code instead of reading one: a background and one label, both on a 980
    /// by 1180 canvas. It passes empty asset and artwork tables and a null path, so the placeholder
    /// has no file and no images.
    /// </summary>
    private void RenderBareRom(CabinetProfile profile)
    {
        var manifest = new LayoutManifest
        {
            Id = string.Empty,
            Name = profile.Name,
            CanvasWidth = 980,
            CanvasHeight = 1180,
            Elements =
            [
                new BackgroundElement
                {
                    // Colours are given as brush resource key names, in the same form the label
                    // below uses.
                    Id = "00000000", Name = "Plain surface", Colour = "ReelWindowBrush",
                    Width = 980, Height = 1180,
                },
                new TextLabelElement
                {
                    Id = "00000001",
                    Text = profile.Name + "\nNo layout is open for this machine.",
                    X = 0, Y = 540, Width = 980, FontSize = 22,
                    Colour = "CabinetTextMutedBrush",
                    Align = TextAlign.Centre,
                    Wrap = true,
                },
            ],
        };
        // The asset table compares keys case-insensitively, matching how asset names are looked up
        // elsewhere in the bundle tables.
        AdoptLayout(
            manifest,
            new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, BitmapImage>(),
            null);
    }

    /// <summary>
    /// Records a successful open and rebuilds everything that shows it: the menu, the Start page, and the window title. One method so a new way of opening cannot forget one of them.
    /// </summary>
    private void AddRecent(string path)
    {
        // Settings are saved before either view is rebuilt, and both views then read the same
        // _settings.RecentRoms list.
        _settings.AddRecentRom(path);
        SaveSettings();
        RebuildOpenRecentMenu();
        RefreshWelcomeRecent();
    }

    /// <summary>
    /// Rebuilds File, Open Recent from <see cref="AppSettings.RecentRoms"/>. Most recent first, then a shortcut to clear them. Called on any change the list, never speculatively — it allocates, and it runs on a key’s watch.
    /// </summary>
    private void RebuildOpenRecentMenu()
    {
        MenuOpenRecent.Items.Clear();
        // An empty list disables the submenu and returns early, so neither the separator nor Clear
        // Recent is added with nothing to clear.
        MenuOpenRecent.IsEnabled = _settings.RecentRoms.Count > 0;
        if (!MenuOpenRecent.IsEnabled)
        {
            return;
        }

        // Items appear in the order of _settings.RecentRoms. Every rebuild attaches a fresh
        // handler, because the old items were removed by the Clear above.
        foreach (var path in _settings.RecentRoms)
        {
            // The full path rides in the Tag so the click reopens exactly that file even when two machines share a filename in different directories; the tooltip carries the same path for when the label is ambiguous.
            var item = new MenuFlyoutItem
            {
                Text = Path.GetFileName(path),
                Tag = path,
            };
            ToolTipService.SetToolTip(item, path);
            item.Click += OnRecentClicked;
            MenuOpenRecent.Items.Add(item);
        }

        // The separator and Clear Recent are added only after at least one path, and Clear calls
        // ClearRecent directly instead of going through OnRecentClicked.
        MenuOpenRecent.Items.Add(new MenuFlyoutSeparator());
        var clear = new MenuFlyoutItem { Text = "Clear Recent" };
        clear.Click += (_, _) => ClearRecent();
        MenuOpenRecent.Items.Add(clear);
    }

    private void OnRecentClicked(object sender, RoutedEventArgs e)
    {
        // Only items whose Tag is a string path reopen a file. The Clear item has no Tag, so it
        // could never reach OpenRecent here.
        if (sender is MenuFlyoutItem { Tag: string path })
        {
            OpenRecent(path);
        }
    }

    /// <summary>
    /// Opens a remembered path, quietly dropping it when the file has moved or gone: a recent list that dead-ends in an error dialog is teaching the user not to use it.
    /// </summary>
    private void OpenRecent(string path)
    {
        if (!File.Exists(path))
        {
            // Removal ignores case, as Windows paths do, and RemoveAll drops every duplicate of
            // the path, not just the first.
            _settings.RecentRoms.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
            SaveSettings();
            RebuildOpenRecentMenu();
            RefreshWelcomeRecent();
            // Only the file name is shown, because the full path is what was just removed from
            // view.
            SetStatus(Path.GetFileName(path) + " is no longer there, so it has been forgotten.");
            return;
        }

        // A path that still exists goes through the normal OpenPath route, the same as a picked
        // file.
        OpenPath(path);
    }

    private void ClearRecent()
    {
        _settings.RecentRoms.Clear();
        SaveSettings();
        RebuildOpenRecentMenu();
        RefreshWelcomeRecent();
        SetStatus("The recent list has been cleared.");
    }

    /// <summary>
    /// The Start page: a bare rectangle used to be all that answered. Three lanes — open something, the recent list, and what is already shipped — so that the first thing a new user sees is a way in rather than a blank surface.
    /// </summary>
    private void ShowWelcome()
    {
        // In chromeless mode the Start page never appears, and both lists are then left
        // unrefreshed.
        if (IsChromeless)
        {
            return;
        }

        // Both lanes are rebuilt before the overlay becomes visible, so it never shows an earlier
        // list.
        RefreshWelcomeRecent();
        RefreshWelcomeArcade();
        WelcomeOverlay.Visibility = Visibility.Visible;
    }

    private void HideWelcome()
    {
        WelcomeOverlay.Visibility = Visibility.Collapsed;
    }

    private void RefreshWelcomeRecent()
    {
        // Each RecentEntry carries the file name for display and the full path for OpenRecent. The
        // order matches the File menu.
        var entries = _settings.RecentRoms.Select(path => new RecentEntry(Path.GetFileName(path), path)).ToArray();
        WelcomeRecentList.ItemsSource = entries;
        var empty = entries.Length == 0;
        // Exactly one state shows: the empty message alone, or the list together with its Clear
        // button.
        WelcomeNoRecent.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        WelcomeRecentList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        WelcomeClearRecent.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnWelcomeOpenLayout(object sender, RoutedEventArgs e) => OpenLayoutFromPicker();
    private void OnWelcomeOpenRom(object sender, RoutedEventArgs e) => OpenRomFromPicker();

    private void OnWelcomeStartShipped(object sender, RoutedEventArgs e)
    {
        // A machine already on the floor keeps playing: shipping your own machine over it would just reset it, which the button's label does not ask for.
        if (_machineOpen)
        {
            HideWelcome();
            return;
        }

        // When Find returns nothing, the button does nothing and the Start page stays open.
        if (LayoutsLocation.Find(_settings, ShippedBundleFileName) is { } path)
        {
            OpenPath(path);
        }
    }

    private void OnWelcomeClearRecent(object sender, RoutedEventArgs e) => ClearRecent();

    private void OnWelcomeRecentClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is RecentEntry entry)
        {
            OpenRecent(entry.FullPath);
        }
    }

    internal IReadOnlyList<(int, string)> PlugFitmentBoards() => LampMatrixBoards();

    /// <summary>
    /// Returns the type's default value when no fitment is recorded for that board.
    /// </summary>
    internal CabinetBoardFitment PlugFitmentForBoard(int board) =>
        _host.BoardFitments.FirstOrDefault(fitment => fitment.Board == board);

    internal IReadOnlyList<CabinetBoardFitment> PlugFitments => _host.BoardFitments;

    /// <summary>
    /// The order matters. The override is persisted first, so its outcome can go into the message.
    /// It is then set on the host, and ResetMachine power-cycles the machine so the new fitment
    /// takes effect. A null or empty override counts as restoring the recorded fitment.
    /// </summary>
    internal string ApplyPlugFitment(int board, PlugFitmentOverride? fitment)
    {
        var persisted = PersistPlugFitment(board, fitment);
        _host.SetFitmentOverride(board, fitment);
        ResetMachine();
        var restored = fitment is null || fitment.IsEmpty;
        var message = (restored ? "Recorded fitment restored" : "Fitment applied") + "; power-cycling the machine. " + persisted;
        SetStatus(message);
        return message;
    }

    /// <summary>
    /// Always returns a sentence that ApplyPlugFitment appends to its status. Every path except a
    /// successful write keeps the override for this session only.
    /// </summary>
    private string PersistPlugFitment(int board, PlugFitmentOverride? fitment)
    {
        if (_layout is null || _layoutPath is null)
        {
            return "It is kept for this session only: this machine has no saved layout to carry it.";
        }

        // A layout deployed with the app is never rewritten, so its fitment is not saved to disk.
        if (LayoutsLocation.IsDeployedShippedPath(_layoutPath))
        {
            return "It is kept for this session only: this layout shipped with DALVIDEX, and a fitment written into the app's folder would be lost at the next update. Save the layout as a copy of your own to keep it.";
        }

        try
        {
            // The bundle is re-read from disk rather than taken from the edit model. The write
            // therefore changes only this board's fitment and leaves any unsaved editing out of
            // the file.
            var bundle = LayoutBundleReader.ReadFile(_layoutPath);
            LayoutBundleWriter.WriteFile(new LayoutBundle(bundle.Manifest.WithBoardFitment(board, fitment), bundle.Assets), _layoutPath);
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or UnsupportedSchemaVersionException
            or UnsupportedFeatureException
            or System.Text.Json.JsonException)
        {
            // Only the listed read, write, access and format failures become a session-only
            // message; any other exception propagates to the caller. The host override set
            // afterwards still applies either way.
            return $"It could not be saved in {Path.GetFileName(_layoutPath)} ({ex.Message}), so it is kept for this session only.";
        }

        // The in-memory layout and edit model take the fitment only after the file write
        // succeeded, so they match what is saved.
        _layout = _layout.WithBoardFitment(board, fitment);
        _editModel?.SetRomFitment(board, fitment);
        return "It is saved in " + Path.GetFileName(_layoutPath) + " and will be fitted whenever this layout opens.";
    }

    /// <summary>
    /// Software → Edit Reel Symbols: every catalogued symbol of this machine, name beside reel artwork.
    ///
    /// One window, opened from the menu or the Reel Symbol Artwork tab rather than one hover flyout per reel: a flyout per reel makes a thirty-symbol machine walk past twenty-nine popups, where a list names a symbol once. The preview and file scan run once here, and every per-symbol assignment goes onto the shared, undoable edit stack — switching windows or opening the inspector cannot lose or double one.
    /// </summary>
    private void OnMenuEditReelSymbols(object sender, RoutedEventArgs e)
    {
        // Outside edit mode, or with no edit model, the menu item does nothing.
        if (!_editMode || _editModel == null)
        {
            return;
        }

        // A machine with no catalogued symbols gets a status message and no window.
        var groups = LoadedReelSymbols();
        if (groups.Count == 0)
        {
            SetStatus("The loaded machine has no catalogued reel symbols.");
            return;
        }

        // Any open artwork window is closed before the new one is built. The Closed handler clears
        // the field so a closed window is not reused.
        _reelSymbolWindow?.Close();
        _reelSymbolWindow = new ReelSymbolArtworkWindow(BuildReelThemePage(groups));
        _reelSymbolWindow.Closed += (_, _) => _reelSymbolWindow = null;
        DalvidexWindowChrome.ActivateAndRaise(_reelSymbolWindow);
    }

    /// <summary>
    /// The page holds an explanatory paragraph followed by one card per catalogue group. Each card
    /// has an upper-cased title and one row per symbol.
    /// </summary>
    private FrameworkElement BuildReelThemePage(IReadOnlyList<ReelSymbolGroup> groups)
    {
        var page = new StackPanel { Spacing = 16 };
        page.Children.Add(new TextBlock
        {
            Text = "One row per symbol the program prints, named as its own tables name it. "
                + "Each replacement is stored in this layout bundle and applies to that symbol alone, "
                + "so two symbols sharing a placeholder picture can still be given different artwork. "
                + "Reset restores DALVIDEX's catalogue image, and Ctrl+Z in the cabinet window reverses "
                + "one replacement at a time.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        });
        foreach (var group in groups)
        {
            var card = new StackPanel { Spacing = 8 };
            card.Children.Add(SecondaryWindowLayout.Header(group.Title.ToUpperInvariant()));
            foreach (var symbol in group.Symbols)
            {
                card.Children.Add(BuildReelThemeRow(symbol));
            }

            page.Children.Add(card);
        }

        return SecondaryWindowLayout.Root(page);
    }

    /// <summary>
    /// Each row has three columns: preview, labels and buttons. The middle column is star-sized, so
    /// the labels take the leftover width and the assignment and reel texts trim with an ellipsis.
    /// </summary>
    private FrameworkElement BuildReelThemeRow(ReelSymbolRow symbol)
    {
        var thumbnail = new Image
        {
            Width = 58,
            Height = 42,
            Stretch = Stretch.Fill,
            Source = ReelThemeImage(symbol),
            IsHitTestVisible = false,
        };
        var preview = new Border
        {
            Width = 66,
            Height = 50,
            Padding = new Thickness(3),
            Background = (Brush)Application.Current.Resources["PanelBackgroundBrush"],
            BorderBrush = (Brush)Application.Current.Resources["PanelBorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = thumbnail,
        };
        var assignment = new TextBlock
        {
            Text = ReelThemeAssignment(symbol),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        };
        var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock
        {
            Text = DisplaySymbolName(symbol.Name),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        labels.Children.Add(new TextBlock
        {
            Text = symbol.Reels,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        });
        labels.Children.Add(assignment);
        var replace = new Button { Content = "Replace..." };
        // Reset starts enabled only when the edit model already holds a replacement path for this
        // symbol key.
        var reset = new Button { Content = "Reset", IsEnabled = _editModel?.ReelThemePath(symbol.Key) != null };
        // The row redraws only when a file was picked and CommitReelTheme reports a real change.
        // Picking the same file leaves the row untouched.
        replace.Click += (_, _) =>
        {
            if (TryPickArtwork(out var path) && CommitReelTheme(symbol.Key, path))
            {
                thumbnail.Source = ReelThemeImage(symbol);
                assignment.Text = ReelThemeAssignment(symbol);
                reset.IsEnabled = true;
            }
        };
        // Resetting passes a null path. CommitReelTheme refuses when no replacement exists, so the
        // row is left as it was.
        reset.Click += (_, _) =>
        {
            if (CommitReelTheme(symbol.Key, null))
            {
                thumbnail.Source = ReelThemeImage(symbol);
                assignment.Text = ReelThemeAssignment(symbol);
                reset.IsEnabled = false;
            }
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(replace);
        buttons.Children.Add(reset);
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(preview, 0);
        Grid.SetColumn(labels, 1);
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(preview);
        grid.Children.Add(labels);
        grid.Children.Add(buttons);
        return new Border
        {
            Style = (Style)Application.Current.Resources["CardStyle"],
            Padding = new Thickness(12),
            Child = grid,
        };
    }

    /// <summary>
    /// Every distinct board image digest of the current manifest resolves to a reel catalogue. Each
    /// catalogue becomes one group of rows keyed by its own symbol keys. With no edit model the
    /// result is empty, which the menu handler treats as no catalogued symbols.
    /// </summary>
    private List<ReelSymbolGroup> LoadedReelSymbols()
    {
        if (_editModel == null)
        {
            return [];
        }

        var manifest = _editModel.ToManifest();
        // Digests are compared case-insensitively, so the same image given in two casings is
        // looked up once.
        var digests = BoardImageDigests(manifest).Values
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (digests.Length == 0)
        {
            digests = [string.Empty]; // No ROM file: choose the same canonical CPU 43 card as simulation.
        }

        var groups = new List<ReelSymbolGroup>();
        var seenCatalogues = new HashSet<string>(StringComparer.Ordinal);
        foreach (var loadedDigest in digests)
        {
            var catalogue = _reelLibrary.ForImage(loadedDigest);
            // Two digests that resolve to the same catalogue image hash produce a single group
            // instead of listing its symbols twice.
            if (!seenCatalogues.Add(catalogue.ImageSha256))
            {
                continue;
            }

            var reelsByKey = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var symbolsByKey = new Dictionary<string, ReelSymbolDefinition>(StringComparer.Ordinal);
            foreach (var reel in catalogue.Reels)
            {
                // Distinct keeps a symbol printed at several stops of one reel from recording that
                // reel more than once.
                foreach (var symbol in reel.Symbols.Distinct(StringComparer.Ordinal))
                {
                    // The catalogue's full identity, not its display name twice over: two reels printing the same picture are still two decisions a person makes, and losing one of them is the same category of error as conflating two boards.
                    var definition = catalogue.GetSymbol(reel.RomReelIndex, symbol);
                    var key = catalogue.SymbolKey(reel.RomReelIndex, symbol);
                    // The first reel that shows a key fixes its definition, and later reels only
                    // add their index to the list.
                    if (!reelsByKey.TryGetValue(key, out var reels))
                    {
                        reels = [];
                        reelsByKey.Add(key, reels);
                        symbolsByKey.Add(key, definition);
                    }

                    reels.Add(reel.RomReelIndex);
                }
            }

            // A catalogue whose reels yield no symbols adds no group, not even an empty card.
            if (reelsByKey.Count == 0)
            {
                continue;
            }

            // The rows are recorded symbols, not DALVIDEX's artwork catalogue. A ROM with a holed or uncatalogued stop still resolves through its strip definition to a neutral fallback, so Attack/Ravers/Handpay/SuperWildBuck remain editable instead of disappearing as an unhelpful gap in published reel artwork.
            var symbols = reelsByKey
                .Select(item => new ReelSymbolRow(
                    item.Key,
                    symbolsByKey[item.Key].Name,
                    symbolsByKey[item.Key].Asset,
                    ReelRange(item.Value)))
                .OrderBy(row => reelsByKey[row.Key].Min())
                .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Rows are ordered by the lowest reel each symbol appears on, then by name ignoring
            // case, and the group is titled by ProgramTitle.
            groups.Add(new ReelSymbolGroup(ProgramTitle(loadedDigest, catalogue), symbols));
        }

        return groups;
    }


    /// <summary>
    /// A group's heading: what the catalogue files its machine as, because that is how the same machine shows up in Hot Codes Update and in a hand. The stored title serves the machine the strip program never catalogued, where the card splits into more than one group and the picture alone no longer says which one this is.
    /// </summary>
    private static string ProgramTitle(string digest, ReelStripCatalog catalogue)
    {
        // A stored record title wins only when it is non-empty. A missing record, a null title or
        // an empty title all fall back to catalogue.Program.
        if (Dalvidex.Core.Programs.ProgramRecordStore.Default.TryGet(digest, out var record)
            && record?.Title is { Length: > 0 } title)
        {
            return title;
        }

        return catalogue.Program;
    }

    /// <summary>
    /// Names the reels a symbol appears on, folding consecutive reels into ranges: "reel 2", "reels 1-3, 5".
    /// </summary>
    private static string ReelRange(IReadOnlyCollection<int> reels)
    {
        // Trace [5, 1, 2, 3, 2]: ordered becomes [1, 2, 3, 5]. Indices 0 and 1 continue, because
        // the next value is one higher. Index 2 closes the run as "1-3" and moves start to 3.
        // Index 3 is last and adds "5", giving "reels 1-3, 5".
        var ordered = reels.Distinct().Order().ToArray();
        var runs = new List<string>();
        var start = 0;
        for (var i = 0; i < ordered.Length; i++)
        {
            if (i + 1 < ordered.Length && ordered[i + 1] == ordered[i] + 1)
            {
                continue;
            }

            runs.Add(ordered[start] == ordered[i] ? ordered[i].ToString() : $"{ordered[start]}-{ordered[i]}");
            start = i + 1;
        }

        // The singular form is used only for one run holding one reel: [2] gives "reel 2", but [1,
        // 2] gives "reels 1-2". An empty collection gives "reels " with nothing after it.
        return runs.Count == 1 && !runs[0].Contains('-', StringComparison.Ordinal)
            ? "reel " + runs[0]
            : "reels " + string.Join(", ", runs);
    }

    /// <summary>
    /// The catalogue spells a name as one word; every capital that follows a lower-case letter starts a new, lower-cased word, so "SuperWild" reads "Super wild".
    /// </summary>
    private static string DisplaySymbolName(string name)
    {
        // Trace "SuperWildBuck": S is kept. W follows r, so " w" is appended, and B follows d, so
        // " b" is appended, giving "Super wild buck". Because each inserted letter is lower-cased,
        // a run of capitals after a lower-case letter splits letter by letter: "aXY" becomes "a x
        // y". Capitals directly after the first letter stay joined: "ABc" stays as it is.
        var spaced = new System.Text.StringBuilder(name.Length + 4);
        foreach (var c in name)
        {
            if (char.IsUpper(c) && spaced.Length > 0 && !char.IsUpper(spaced[^1]))
            {
                spaced.Append(' ');
                spaced.Append(char.ToLowerInvariant(c));
            }
            else
            {
                spaced.Append(c);
            }
        }

        return spaced.ToString();
    }

    private BitmapImage ReelThemeImage(ReelSymbolRow symbol)
    {
        // Replacement artwork is looked up in the layout's artwork by its stored path. If the path
        // is unset or missing from that table, the built-in image for the symbol's asset name is
        // used.
        var path = _editModel?.ReelThemePath(symbol.Key);
        return path is not null && _layoutArtwork.TryGetValue(path, out var image)
            ? image
            : _symbolImages.GetValueOrDefault(symbol.Asset)!;
    }

    private string ReelThemeAssignment(ReelSymbolRow symbol)
    {
        var path = _editModel?.ReelThemePath(symbol.Key);
        // The row names either the replacement's file name or the built-in asset it falls back to.
        return path is null ? "Built in: " + symbol.Asset : Path.GetFileName(path);
    }

    private bool CommitReelTheme(string themeKey, string? assetPath)
    {
        if (_editModel is null)
        {
            return false;
        }

        // The comparison ignores case and treats two nulls as equal. Resetting a symbol that has
        // no replacement therefore reports it as unchanged and returns false.
        var previous = _editModel.ReelThemePath(themeKey);
        if (string.Equals(previous, assetPath, StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("That symbol artwork is unchanged.");
            return false;
        }

        // The edit is applied before its undo action is pushed, and the action records both the
        // old and the new path so it can reverse this one change. Marking the layout dirty,
        // re-rendering and refreshing the Edit menu then follow in that order.
        _editModel.SetReelTheme(themeKey, assetPath);
        _undo.Push(new ReelThemeAction(_editModel, themeKey, previous, assetPath));
        MarkDirty();
        RenderWorkingLayout();
        UpdateEditMenuState();
        SetStatus(assetPath is null ? "Reel symbol artwork reset." : "Reel symbol artwork replaced.");
        return true;
    }

    /// <summary>
    /// Says why Rewind is off when it is off, and keeps tools that must work away from a real cabinet from implying that the feature is broken.
    /// </summary>
    private void ApplyRewindAvailability()
    {
        // Rewind is turned off for any profile that lists stations. Its tooltip explains why, and
        // the tooltip is removed again when no stations are listed.
        var linked = _host.Profile.Stations.Count > 0;
        MenuRewind.IsEnabled = !linked;
        ToolTipService.SetToolTip(MenuRewind, linked ? LinkedRewindExplanation : null);
    }

    private void ReportRewindResult()
    {
        // A result is shown once. Each report is remembered, so an unchanged result seen on a
        // later call is skipped.
        var result = _host.LastRewindResult;
        if (result is null || string.Equals(result, _reportedRewindResult, StringComparison.Ordinal))
        {
            return;
        }

        _reportedRewindResult = result;
        // Only the text before the first '|' is shown. A result with no '|' is shown whole.
        SetStatus(result.Split('|', 2)[0]);
    }
    /// <summary>
    /// Makes a refused Autoplay press audible and visible. Without this, a warm start could leave IsChecked true while the run loop quietly refused.
    /// </summary>
    private void ReportAutoplayStop()
    {
        // Uses the same show-once rule as rewind results, kept in its own remembered notice.
        var result = _host.AutoplayStopNotice;
        if (result is null || string.Equals(result, _reportedAutoplayStopNotice, StringComparison.Ordinal))
        {
            return;
        }

        _reportedAutoplayStopNotice = result;
        var reason = result.Split('|', 2)[0];
        // The Autoplay controls are synced before the notice opens, so the toggle no longer reads
        // as on while the bar says it stopped.
        SyncAutoplayControls();
        NoticeBar.Title = "Autoplay stopped";
        NoticeBar.Message = reason;
        NoticeBar.Severity = InfoBarSeverity.Informational;
        NoticeBar.IsOpen = true;
        SetStatus(reason);
    }

    /// <summary>
    /// A second cabinet presses on because the first was taken (see Dalvidex.Simulation.MachineRegistry): the other window keeps the game, and this one runs something that was never saved and will not be asked for.
    /// </summary>
    private void ApplyScratchSession() => ApplyScratchSession(_host.IsScratchSession);

    /// <summary>
    /// Draws the scratch session for a given flag. The flag is a parameter rather than a read of _host.IsScratchSession so the order the work happens in stops mattering: see AttachLiveMachine.
    /// </summary>
    private void ApplyScratchSession(bool scratch)
    {
        // The badge, the Snapshots menu and its tooltip all follow the flag passed in, not the
        // host's current value.
        ScratchBadge.Visibility = scratch ? Visibility.Visible : Visibility.Collapsed;
        // A snapshot keyed on the title a copy carries would file that copy's progress under the same title the owner uses — two states competing for one name, with whichever was saved last ready to be restored over the other.
        MenuSnapshots.IsEnabled = !scratch;
        ToolTipService.SetToolTip(MenuSnapshots, scratch
            ? "Snapshots belong to the cabinet that owns this machine. This window is playing a copy, so it has nothing worth keeping."
            : null);
        // The status message appears only when entering a scratch session. Returning to false
        // changes the badge and menu but says nothing.
        if (scratch)
        {
            SetStatus("Another cabinet is already playing this machine, so this one is running on a copy: nothing it does is saved.");
        }
    }
}
