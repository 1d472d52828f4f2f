/*
 * The settings window: one panel per group of the owner's preferences, each control seeded from
 * the owner's property and writing straight back through its Set* member, which applies and saves
 * the change at once, so there is no Save button. A search box at the top lists the settings whose
 * title, group or keywords contain the typed text, and choosing one brings its control into view.
 * In an arcade tile the owner's settings are read-only, so every control is shown but disabled.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalvidex.WinUI;

/// <summary>
/// The preferences of the main window, grouped, searchable and applied as they change.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>One searchable setting: its title, its group, extra words it answers to, and its control.</summary>
    public sealed record SettingSearchEntry(string Title, string Section, string Keywords, FrameworkElement Target)
    {
        /// <summary>Every word of the query must appear in the title, group or keywords, ignoring case.</summary>
        public bool Matches(string query) =>
            query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word =>
                $"{Title} {Section} {Keywords}".Contains(word, StringComparison.OrdinalIgnoreCase));

        /// <summary>The text the search box shows for this entry.</summary>
        public override string ToString() => $"{Title}  ({Section})";
    }

    /// <summary>
    /// The owner both supplies each control's starting value and receives every change through its
    /// Set* members, so this window keeps no copy of any setting.
    /// </summary>
    private readonly MainWindow _owner;
    /// <summary>
    /// Filled by Add as each row is built, so entries follow the panels' order and their rows'
    /// order; a submitted query with no chosen suggestion takes the first match in this order.
    /// </summary>
    private readonly List<SettingSearchEntry> _entries = new();
    /// <summary>
    /// The search box is built once and put above the settings panels in the window's content; its
    /// handlers are attached in the constructor.
    /// </summary>
    private readonly AutoSuggestBox _search = new()
    {
        PlaceholderText = "Find a setting",
        QueryIcon = new SymbolIcon(Symbol.Find),
    };
    /// <summary>The group whose rows are being added; each row's search entry is filed under it.</summary>
    private string _section = string.Empty;

    /// <summary>
    /// Every control is built and seeded here, before the window is shown, and the window is ready
    /// once the constructor returns.
    /// </summary>
    public SettingsWindow(MainWindow owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        Title = "Settings";

        // Each panel method sets _section before its rows call Add, so the panels must be built
        // one after another like this; building a row outside its panel method would file it under
        // whichever group was built last.
        var panels = SecondaryWindowLayout.Stack(16,
            SoundPanel(), AutoplayPanel(), AppearancePanel(), LayoutsPanel(), DiagnosticsPanel(), UpdatesPanel());
        // Read-only settings are still shown, disabled, so a tile's player can see what it runs with.
        var settings = new ContentControl
        {
            Content = panels,
            IsEnabled = !owner.SettingsAreReadOnly,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };

        // The suggestion list is rebuilt only on typing, so the list stays as it was when a
        // suggestion is chosen.
        _search.TextChanged += OnSearchTextChanged;
        // The cast holds because OnSearchTextChanged only ever fills ItemsSource with
        // SettingSearchEntry values; the box then shows the chosen entry's title rather than its
        // ToString text.
        _search.SuggestionChosen += (sender, args) => sender.Text = ((SettingSearchEntry)args.SelectedItem).Title;
        // Enter or the find icon raises QuerySubmitted, which brings the setting into view;
        // choosing a suggestion only fills the text.
        _search.QuerySubmitted += OnSearchQuerySubmitted;

        // The caption shown depends on the same SettingsAreReadOnly flag that disables the panels,
        // so the text and the disabled state agree.
        Content = SecondaryWindowLayout.Root(SecondaryWindowLayout.Stack(16,
            SecondaryWindowLayout.Title("Settings"),
            SecondaryWindowLayout.Caption(owner.SettingsAreReadOnly
                ? "This is an arcade tile: its settings are fixed by the arcade that launched it and cannot be changed here."
                : "Every change takes effect and is saved as soon as it is made."),
            _search,
            settings));
        DalvidexWindowChrome.PrepareSecondary(this, 640, 820);
    }

    // ---------- Groups ----------

    private Border SoundPanel()
    {
        // Every search entry made by the rows below is filed under "Sound", the mixed-case name,
        // not the capitalised header the panel shows.
        _section = "Sound";
        return Group("SOUND",
            Toggle("Sound on when a machine loads", "Takes effect at the next launch; the toolbar's sound button mutes the running machine.",
                "mute audio start", _owner.SoundOnAtLoad, _owner.SetSoundOnAtLoad),
            Percent("Volume", "volume loudness", _owner.Volume, _owner.SetVolume),
            Toggle("Machine sounds", "The cabinet's own mechanical sounds: reels, coins and the hopper.",
                "mechanical reels coins hopper", _owner.PlayMachineSounds, _owner.SetPlayMachineSounds),
            Percent("Machine sounds volume", "mechanical volume", _owner.MachineSoundsVolume, _owner.SetMachineSoundsVolume));
    }

    private Border AutoplayPanel()
    {
        _section = "Autoplay";
        var rows = new List<UIElement>
        {
            Toggle("Pause during the top feature", "Autoplay holds off while the master's feature or reels are busy.",
                "top box feature hold", _owner.PauseAutoplayDuringTopFeature, _owner.SetPauseAutoplayDuringTopFeature),
            Toggle("Stop after a number of games", null, "limit games count",
                _owner.StopAutoplayAfterGames, _owner.SetStopAutoplayAfterGames),
            Number("Games before stopping", "limit games count", _owner.AutoplayGameLimit, 1, 1_000_000, _owner.SetAutoplayGameLimit),
            Toggle("Stop at a drift", "Stops once the money drifts this many pounds from where autoplay started.",
                "drift pounds loss win limit", _owner.StopAutoplayAtDrift, _owner.SetStopAutoplayAtDrift),
            Number("Drift limit (£)", "drift pounds limit", _owner.AutoplayDriftLimitPounds, 1, 1_000_000, _owner.SetAutoplayDriftLimitPounds),
            Toggle("Collect the bank only at zero credit", null, "bank collect credit",
                _owner.CollectBankOnlyAtZeroCredit, _owner.SetCollectBankOnlyAtZeroCredit),
        };
        // One switch per player of a linked cabinet; a single machine has none.
        IReadOnlyList<int> stations = _owner.AutoplayStations;
        // AutoplayStations holds board numbers; the label counts from 1 by position in that list,
        // so boards 4 and 7 read as players 1 and 2.
        for (int index = 0; index < stations.Count; index++)
        {
            // A local per pass is captured by the lambda below, so each switch turns autoplay on
            // or off for its own board and not for the loop's last value.
            int board = stations[index];
            rows.Add(Toggle($"Autoplay at player {index + 1}", null, "station seat player",
                _owner.IsStationAutoplayOn(board), on => _owner.SetStationAutoplay(board, on)));
        }
        // The rows list grows by one switch per station, so this panel's length, and the search
        // entries it adds, vary with the cabinet.
        return Group("AUTOPLAY", rows.ToArray());
    }

    private Border AppearancePanel()
    {
        _section = "Appearance";
        return Group("APPEARANCE",
            Toggle("Visual effects", "Turns every effect below off or on together.", "effects quality performance",
                _owner.VisualEffects, _owner.SetVisualEffects),
            Toggle("Lamp bloom", null, "glow lamps light", _owner.LampBloom, _owner.SetLampBloom),
            Percent("Lamp bloom strength", "glow lamps light", _owner.LampBloomStrength, _owner.SetLampBloomStrength),
            Toggle("Display glow", null, "vfd led display glow", _owner.DisplayGlow, _owner.SetDisplayGlow),
            Percent("Display glow strength", "vfd led display glow", _owner.DisplayGlowStrength, _owner.SetDisplayGlowStrength),
            Toggle("Glass reflection", null, "glass shine", _owner.GlassReflection, _owner.SetGlassReflection),
            Percent("Glass reflection strength", "glass shine", _owner.GlassReflectionStrength, _owner.SetGlassReflectionStrength),
            Toggle("Reel settle bounce", null, "reels stop bounce", _owner.ReelSettleBounce, _owner.SetReelSettleBounce),
            Percent("Reel settle bounce amount", "reels stop bounce", _owner.ReelSettleBounceAmount, _owner.SetReelSettleBounceAmount),
            Percent("Reel stop firmness", "reels stop", _owner.ReelStopFirmness, _owner.SetReelStopFirmness),
            Toggle("Station outlines", "Frames each station of a linked cabinet.", "linked stations frame",
                _owner.StationOutlines, _owner.SetStationOutlines));
    }

    private Border LayoutsPanel()
    {
        _section = "Layouts";
        // The text box is only a draft: typing changes nothing until Use this folder is pressed.
        var folder = new TextBox { Header = "Layouts folder", Text = _owner.LayoutsFolder };
        var use = new Button { Content = "Use this folder" };
        var reset = new Button { Content = "Use the default" };
        // Starts empty and reports the result of the last button pressed.
        var result = SecondaryWindowLayout.Caption(string.Empty);
        // On success the message reads the owner's LayoutsFolder back rather than the typed text,
        // so it names the folder as the owner stored it; on failure the typed text stays in the
        // box.
        use.Click += (_, _) => result.Text = _owner.TrySetLayoutsFolder(folder.Text)
            ? "Layouts are now read from and saved to " + _owner.LayoutsFolder + "."
            : "That folder cannot be used; the layouts folder is unchanged.";
        // After a successful reset the text box is refilled from the owner, so it shows the
        // default folder's path instead of whatever was typed; when TrySetLayoutsFolder returns
        // false, neither the box nor the message changes.
        reset.Click += (_, _) =>
        {
            // A blank path stores no folder, which means the default.
            if (_owner.TrySetLayoutsFolder(string.Empty))
            {
                folder.Text = _owner.LayoutsFolder;
                result.Text = "Layouts are read from and saved to the default folder.";
            }
        };
        // The folder box is not made by Toggle, Percent or Number, so its search entry is added by
        // hand; the buttons and the result caption get no entry and cannot be found by search.
        Add("Layouts folder", "library directory path save", folder);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { use, reset } };
        return Group("LAYOUTS", folder, buttons, result,
            Toggle("Keep the cabinet's aspect ratio", "Resizing the window keeps the cabinet's proportions.",
                "window resize proportions", _owner.KeepCabinetAspectRatio, _owner.SetKeepCabinetAspectRatio),
            Toggle("Fit the canvas to its content on save", "Trims or grows the canvas to the elements when a layout is saved.",
                "canvas trim size save", _owner.FitCanvasToContentOnSave, _owner.SetFitCanvasToContentOnSave));
    }

    private Border DiagnosticsPanel()
    {
        _section = "Diagnostics";
        return Group("DIAGNOSTICS AND DATA",
            Toggle("Log activity", "Keeps an activity database in the logs folder.", "database sqlite history",
                _owner.LogActivity, _owner.SetLogActivity),
            Toggle("Record play statistics", "Writes each game's figures to a CSV file.", "csv stats games",
                _owner.RecordPlayStats, _owner.SetRecordPlayStats),
            Toggle("Show a RAM dump once exported", "Opens Explorer on the dump file.", "ram dump explorer",
                _owner.OpenRamDumpAfterExport, _owner.SetOpenRamDumpAfterExport),
            Toggle("Save the game state on exit", "The machine carries on where it was left at the next start.",
                "state resume exit", _owner.SaveGameStateOnFinish, _owner.SetSaveGameStateOnFinish),
            Toggle("Show developer tools", "The Developer menu: turbo, RAM dumps, logging, soak tests.",
                "developer debug menu", _owner.ShowDeveloperTools, _owner.SetShowDeveloperTools));
    }

    private Border UpdatesPanel()
    {
        _section = "Updates";
        return Group("UPDATES",
            Toggle("Check for updates automatically", "At launch and every hour.", "update version",
                _owner.CheckForUpdatesAutomatically, _owner.SetCheckForUpdatesAutomatically),
            Toggle("Use published corrections", "Content corrections for known machines, applied as they load.",
                "hotfix corrections content", _owner.UsePublishedCorrections, _owner.SetUsePublishedCorrections));
    }

    // ---------- Rows ----------

    private static Border Group(string header, params UIElement[] rows) =>
        SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(10,
            new UIElement[] { SecondaryWindowLayout.Header(header) }.Concat(rows).ToArray()));

    /// <summary>
    /// Takes the group from _section at the time of the call, so it must run after the current
    /// panel method has set it.
    /// </summary>
    private void Add(string title, string keywords, FrameworkElement target) =>
        _entries.Add(new SettingSearchEntry(title, _section, keywords, target));

    /// <summary>
    /// The search entry points at the switch itself, not at the stack that adds the description, so
    /// a search scrolls to and focuses the switch.
    /// </summary>
    private FrameworkElement Toggle(string title, string? description, string keywords, bool value, Action<bool> set)
    {
        // IsOn is set before Toggled is subscribed, so seeding the switch from the owner does not
        // call set and save an unchanged value.
        var toggle = new ToggleSwitch { Header = title, IsOn = value };
        // Reads IsOn when the event fires, so set always receives the switch's new state.
        toggle.Toggled += (_, _) => set(toggle.IsOn);
        Add(title, keywords, toggle);
        return description is null
            ? toggle
            : SecondaryWindowLayout.Stack(2, toggle, SecondaryWindowLayout.Caption(description));
    }

    /// <summary>A 0 to 100 slider; each step the thumb moves is applied and saved.</summary>
    private Slider Percent(string title, string keywords, int value, Action<int> set)
    {
        // As with Toggle, the value is seeded before ValueChanged is subscribed, so building the
        // window applies and saves nothing.
        var slider = new Slider { Header = title, Minimum = 0, Maximum = 100, StepFrequency = 1, Value = value };
        // The value is rounded to the nearest whole percent before it is applied, so 42.6 is
        // applied as 43.
        slider.ValueChanged += (_, args) => set((int)Math.Round(args.NewValue));
        Add(title, keywords, slider);
        return slider;
    }

    /// <summary>An emptied box reads as NaN and is not applied.</summary>
    private NumberBox Number(string title, string keywords, int value, int minimum, int maximum, Action<int> set)
    {
        // Minimum and Maximum hold typed and spun values to the range the panel gives, for example
        // 1 to 1,000,000 for the autoplay game limit.
        var box = new NumberBox
        {
            Header = title,
            Value = value,
            Minimum = minimum,
            Maximum = maximum,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Subscribed after the box is seeded, so only the user's own edits reach set; a typed 12.5
        // is rounded to 12, since Math.Round rounds halves to even.
        box.ValueChanged += (_, args) =>
        {
            if (!double.IsNaN(args.NewValue))
            {
                set((int)Math.Round(args.NewValue));
            }
        };
        Add(title, keywords, box);
        return box;
    }

    // ---------- Search ----------

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing refreshes the list; choosing a suggestion also changes the text.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }
        // A query of only spaces clears the list; otherwise every word must match somewhere, so
        // "lamp glow" lists Lamp bloom and Lamp bloom strength, whose titles hold "lamp" and whose
        // keywords hold "glow".
        sender.ItemsSource = sender.Text.Trim().Length == 0
            ? null
            : _entries.Where(entry => entry.Matches(sender.Text)).ToList();
    }

    /// <summary>
    /// ChosenSuggestion is null when Enter is pressed on typed text, so the fallback searches the
    /// entries with QueryText.
    /// </summary>
    private void OnSearchQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Enter without a chosen suggestion takes the first setting that matches.
        var entry = args.ChosenSuggestion as SettingSearchEntry
            ?? _entries.FirstOrDefault(candidate => candidate.Matches(args.QueryText));
        // An empty query splits into no words, so Matches is true for every entry and the first
        // Sound setting is taken; the early return is reached only when typed words match nothing.
        if (entry is null)
        {
            return;
        }
        // A ratio of 0.2 puts the target about a fifth of the way down the visible area rather
        // than at its top edge, leaving the group above in view.
        entry.Target.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.2 });
        // Every target that Add is given here is a ToggleSwitch, Slider, NumberBox or TextBox, all
        // of them Controls, so focus follows each scroll.
        if (entry.Target is Control control)
        {
            // Programmatic focus moves keyboard input to the control without showing it as focus
            // from the keyboard.
            control.Focus(FocusState.Programmatic);
        }
    }
}
