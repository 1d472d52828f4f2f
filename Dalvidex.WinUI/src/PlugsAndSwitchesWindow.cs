/*
 * Shows and edits the configuration plugs and DIL switches of one board of the owner's machine.
 * ShowBoard fills the three key pickers and the sixteen toggles that BuildContent creates, using
 * the fitment the owner publishes for the chosen board. Apply collects the picker indices and the
 * toggle bits into an override and hands it to the owner. Restore passes null instead, and both
 * ask for confirmation first. A repeating half-second timer reloads the view whenever the owner
 * publishes a new fitment list, so a board that boots after the window opens becomes editable.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalvidex.Core;
using Dalvidex.Core.Programs;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// The bench's plugs and DIL switches for the running machine.
/// </summary>
public sealed class PlugsAndSwitchesWindow : Window
{
    /// <summary>
    /// Polling period for RefreshAfterPowerUp, so a board that finishes booting shows its fitment
    /// within about half a second.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(500);

    private readonly MainWindow _owner;
    /// <summary>
    /// Board numbers with their display labels, read from the owner once at construction; the
    /// machine picker's item index lines up with this list's index.
    /// </summary>
    private readonly IReadOnlyList<(int Board, string Label)> _boards;
    /// <summary>
    /// Each picker's item index equals its key number, so key 5 sits at index 5 and reads "5  (78%
    /// on the key legend)".
    /// </summary>
    private readonly ComboBox _percentage = KeyPicker("Percentage key", 15,
        static key => PercentageLegend(key));
    /// <summary>
    /// Stake keys run from 0 to 7 as bare numbers, because this annotation always returns null.
    /// </summary>
    private readonly ComboBox _stake = KeyPicker("Stake key", 7, static _ => null);
    private readonly ComboBox _jackpot = KeyPicker("Jackpot key", 15, static key => key == 0 ? "no jackpot key" : null);
    private readonly ToggleSwitch[] _bank1 = new ToggleSwitch[8];
    private readonly ToggleSwitch[] _bank2 = new ToggleSwitch[8];
    private readonly TextBlock _provenance = SecondaryWindowLayout.Caption(string.Empty);
    private readonly TextBlock _result = SecondaryWindowLayout.Caption(string.Empty);
    private readonly Button _apply;
    private readonly Button _restore;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    private int _board;
    /// <summary>
    /// The fitment list instance that was last shown; RefreshAfterPowerUp compares against it by
    /// reference, not by contents.
    /// </summary>
    private IReadOnlyList<CabinetBoardFitment> _seen = Array.Empty<CabinetBoardFitment>();

    /// <summary>Open the bench for <paramref name="owner"/>'s machine.</summary>
    public PlugsAndSwitchesWindow(MainWindow owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        _boards = owner.PlugFitmentBoards();
        Title = "Plugs and switches";

        _apply = new Button { Content = "Apply and power cycle..." };
        _apply.Click += async (_, _) => await ApplyAsync();
        _restore = new Button { Content = "Reset to the recorded fitment" };
        _restore.Click += async (_, _) => await RestoreAsync();

        // Prefer the owner's active board when it is in the list, otherwise the first listed
        // board, otherwise 0 when the list is empty.
        _board = _boards.Any(entry => entry.Board == owner.ActiveBoard)
            ? owner.ActiveBoard
            : _boards.Count > 0 ? _boards[0].Board : 0;
        // BuildContent must run before ShowBoard because it fills the two toggle arrays that
        // ShowBoard walks; the buttons are created above for the same reason.
        Content = SecondaryWindowLayout.Root(BuildContent());
        ShowBoard(_board);

        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => RefreshAfterPowerUp();
        _timer.Start();
        // Stops the repeating timer once the window closes, so it no longer polls the owner.
        Closed += (_, _) => _timer.Stop();
        DalvidexWindowChrome.PrepareSecondary(this, 560, 860);
    }

    private FrameworkElement BuildContent()
    {
        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(SecondaryWindowLayout.Title("Plugs and switches"));
        root.Children.Add(SecondaryWindowLayout.Caption(
            "The percentage, stake and jackpot plugs are physical dongles, and "
            + "the DIL switches are the two banks of eight on the board. The ROM "
            + "reads them at boot or after a RAM clear and polices them against "
            + "its battery. Setting them here changes only what the virtual "
            + "lines read as: the ROM may log the change, demand a RAM clear, "
            + "or refuse the fitment with an alarm, and that refusal is the "
            + "machine speaking, not a fault in DALVIDEX."));
        // A single-board machine gets no picker, and the board chosen in the constructor stays
        // fixed.
        if (_boards.Count > 1)
        {
            var picker = new ComboBox { Header = "Machine", MinWidth = 220 };
            picker.ItemsSource = _boards.Select(entry => entry.Label).ToArray();
            // FindIndex gives -1 when the current board is absent, and Max turns that into the
            // first entry.
            picker.SelectedIndex = Math.Max(0, _boards.ToList().FindIndex(entry => entry.Board == _board));
            AutomationProperties.SetName(picker, "Board whose plugs are shown");
            ToolTipService.SetToolTip(picker, "Each board of a linked cabinet wears its own plugs and switches.");
            picker.SelectionChanged += (_, _) =>
            {
                // SelectedIndex can be -1 while the selection is cleared, so only an in-range
                // index switches the board.
                if (picker.SelectedIndex >= 0 && picker.SelectedIndex < _boards.Count)
                {
                    ShowBoard(_boards[picker.SelectedIndex].Board);
                }
            };
            root.Children.Add(picker);
        }

        var plugs = SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(10,
            SecondaryWindowLayout.Header("CONFIGURATION PLUGS"),
            _percentage, _stake, _jackpot,
            _provenance,
            SecondaryWindowLayout.Caption(
                "The percentages are the code base's key legend (68 + 2 x key; "
                + "key 0 is no plug). What a key really pays is each program's own "
                + "table: DALVIDEX reads the aim back from the running board rather "
                + "than asserting it, and a program refuses keys outside its own "
                + "bounds. The reference machine reads stake key 3 as 25p and "
                + "jackpot key 10 as £25; other programs price the same keys "
                + "differently.")));

        var switches = SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(10,
            SecondaryWindowLayout.Header("DIL SWITCHES"),
            BuildBanks(),
            SecondaryWindowLayout.Caption(
                "The legends are from the maker's service manual for the "
                + "reference machine's family. Another program may read a switch "
                + "differently; what matters to the machine is only which bits "
                + "its own ROM reads.")));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_apply);
        actions.Children.Add(_restore);

        return SecondaryWindowLayout.Stack(16, root, plugs, switches, actions, _result);
    }

    private Grid BuildBanks()
    {
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Spacing = 6 };
        var right = new StackPanel { Spacing = 6 };
        for (var number = 1; number <= 8; number++)
        {
            _bank1[number - 1] = BankSwitch(1, number);
            _bank2[number - 1] = BankSwitch(2, number);
            left.Children.Add(_bank1[number - 1]);
            right.Children.Add(_bank2[number - 1]);
        }

        // The left stack stays in the default column 0, so bank 1 sits on the left and bank 2 on
        // the right.
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static ToggleSwitch BankSwitch(int bank, int number)
    {
        // A switch with no legend entry falls back to plain On and Off labels.
        var meaning = CabinetDilSwitches.Meanings
            .FirstOrDefault(entry => entry.Bank == bank && entry.Number == number);
        var toggle = new ToggleSwitch { Header = $"Bank {bank} switch {number}" };
        toggle.OnContent = meaning?.OnMeaning ?? "On";
        toggle.OffContent = meaning?.OffMeaning ?? "Off";
        AutomationProperties.SetName(toggle, $"DIL bank {bank} switch {number}");
        return toggle;
    }

    private static ComboBox KeyPicker(string header, int highestKey, Func<int, string?> annotate)
    {
        // highestKey is inclusive: 15 yields sixteen entries, keys 0 to 15.
        var entries = new string[highestKey + 1];
        for (var key = 0; key <= highestKey; key++)
        {
            var extra = annotate(key);
            entries[key] = extra is null ? key.ToString() : $"{key}  ({extra})";
        }

        var picker = new ComboBox { Header = header, MinWidth = 300 };
        picker.ItemsSource = entries;
        AutomationProperties.SetName(picker, header);
        return picker;
    }

    // The code base's own pay-percentage legend (key × 2 + 68).
    private static string? PercentageLegend(int key) => key switch
    {
        0 => "no plug",
        15 => "98% label; the reference machine's table plans 100%",
        _ => $"{68 + (2 * key)}% on the key legend",
    };

    private void ShowBoard(int board)
    {
        _board = board;
        // Taking the list before the lookup marks this version as seen, so the timer reloads only
        // on a later publication.
        _seen = _owner.PlugFitments;
        var fitment = _owner.PlugFitmentForBoard(board);
        // Without a fitment every control is disabled and keeps its previous values until the
        // board publishes one.
        var enabled = fitment is not null;
        _apply.IsEnabled = enabled;
        _restore.IsEnabled = enabled;
        _percentage.IsEnabled = enabled;
        _stake.IsEnabled = enabled;
        _jackpot.IsEnabled = enabled;
        foreach (var toggle in _bank1.Concat(_bank2))
        {
            toggle.IsEnabled = enabled;
        }

        if (fitment is null)
        {
            _provenance.Text =
                "This board has not powered up yet; its fitment is published once it builds.";
            return;
        }

        // Keys map straight to picker indices because KeyPicker built the entries in key order.
        _percentage.SelectedIndex = fitment.Plugs.PercentageKey;
        _stake.SelectedIndex = fitment.Plugs.StakeKey;
        _jackpot.SelectedIndex = fitment.Plugs.JackpotKey;
        for (var number = 1; number <= 8; number++)
        {
            _bank1[number - 1].IsOn = fitment.Dils.IsOn(1, number);
            _bank2[number - 1].IsOn = fitment.Dils.IsOn(2, number);
        }

        _provenance.Text = Provenance(fitment);
    }

    private static string Provenance(CabinetBoardFitment fitment)
    {
        // A program record's measured keys are shown beside the running
        // fitment so the operator can copy the set rather than guess.
        ProgramRecordStore.Default.TryGet(fitment.ImageSha256, out var record);
        var recorded = record?.Plugs;
        // A record with keys 5, 3 and 10 reads "Recorded for this program: 5:3:10 (its note)."
        var cabinet = recorded is null
            ? "No plug set has been measured for this program."
            : $"Recorded for this program: {recorded.PercentageKey}:{recorded.StakeKey}:"
              + $"{recorded.JackpotKey} ({recorded.Note}).";
        var recordedLine = cabinet;
        var overrideRecord = fitment.Override;
        // A non-null, non-empty override takes the layout wording, whatever the program record
        // says.
        if (overrideRecord is { IsEmpty: false })
        {
            return "This board wears a fitment saved with the layout. " + recordedLine;
        }

        return recorded is null
            ? recordedLine + " The keys shown are the seed the board boots with today, "
              + "not a capture of any real cabinet."
            : recordedLine + " A recorded set is one configuration the board was "
              + "watched accepting, not a claim about any physical cabinet.";
    }

    private int BitsFromToggles()
    {
        // Starts from a fresh switch set and reassigns each With result, so every toggle's state
        // reaches the value that ToBits packs.
        var dils = new CabinetDilSwitches();
        for (var number = 1; number <= 8; number++)
        {
            dils = dils
                .With(1, number, _bank1[number - 1].IsOn)
                .With(2, number, _bank2[number - 1].IsOn);
        }

        return dils.ToBits();
    }

    private async Task ApplyAsync()
    {
        // Repeats ShowBoard's rule, so nothing is applied to a board that has no published
        // fitment.
        if (_owner.PlugFitmentForBoard(_board) is null)
        {
            return;
        }

        var confirm = new ContentDialog
        {
            Title = "Power cycle the machine?",
            Content = "DALVIDEX writes the new fitment and restarts the board, exactly "
                + "as if the plugs were changed on the bench and the mains switched "
                + "off and on. The ROM reads the plugs as it boots: it may log the "
                + "change, demand a RAM clear, or refuse the fitment with an alarm "
                + "such as INV JPOT KEY. If it refuses, that is the machine "
                + "speaking, not a fault - put the keys back, or clear its RAM.",
            PrimaryButtonText = "Power cycle",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // A ContentDialog in a desktop window needs the XamlRoot of the content it appears over
        // before ShowAsync is called.
        confirm.XamlRoot = Content.XamlRoot;
        // Any result other than the primary button, including a dismissal with Escape, leaves the
        // board untouched.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Max maps an unselected picker (-1) to key 0, and the owner's reply is shown as the
        // result text.
        _result.Text = _owner.ApplyPlugFitment(_board, new PlugFitmentOverride
        {
            PercentageKey = Math.Max(0, _percentage.SelectedIndex),
            StakeKey = Math.Max(0, _stake.SelectedIndex),
            JackpotKey = Math.Max(0, _jackpot.SelectedIndex),
            DilBits = BitsFromToggles(),
        });
    }

    private async Task RestoreAsync()
    {
        if (_owner.PlugFitmentForBoard(_board) is null)
        {
            return;
        }

        var confirm = new ContentDialog
        {
            Title = "Restore the recorded fitment?",
            Content = "The layout's fitment is removed and the board restarts on "
                + "the plugs and switches its program record and its own straps "
                + "say. The ROM still notices the change and may log it or ask "
                + "for a RAM clear.",
            PrimaryButtonText = "Restore and power cycle",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        confirm.XamlRoot = Content.XamlRoot;
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A null override asks the owner to drop the layout's fitment and reboot on the settings
        // from the program record and the board's straps.
        _result.Text = _owner.ApplyPlugFitment(_board, null);
    }

    private void RefreshAfterPowerUp()
    {
        // A different reference means the owner has published a new fitment list, and reloading
        // then also overwrites any edits not yet applied.
        if (!ReferenceEquals(_seen, _owner.PlugFitments))
        {
            ShowBoard(_board);
        }
    }
}
