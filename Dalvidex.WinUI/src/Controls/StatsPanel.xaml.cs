/*
 * Shows one cabinet's accounting, or the totals across all linked stations, and keeps that
 * cabinet's lifetime figures. On each tick UpdateBoard folds the cumulative session snapshot into
 * the lifetime, banking the old session when a reading drops. It then updates the live and meter
 * drift watermarks and saves on an interval, and only after that paints, and only if the panel is
 * visible. _baseline holds the banked sessions, _life is the baseline plus the current session,
 * and _lastSession is what a rollover is detected against. AttachMachine must run before anything
 * is saved, saves and resets fan out to SiblingPanels, and UpdateZoom widens the Viewbox to fill
 * the page.
 */
using System.Diagnostics;
using Dalvidex.Core.Soak;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dalvidex.WinUI.Controls;

public sealed partial class StatsPanel : UserControl
{
    private const double MaxUserWidth = 640.0;
    /// <summary>
    /// Taken off the dock's width before it is used as the content width, so a dock dragged to 400
    /// gives a target of 376.
    /// </summary>
    private const double DockChrome = 24.0;
    private const double MaxAutoZoom = 1.6;

    /// <summary>
    /// Null means the width is derived from the viewport's height instead.
    /// </summary>
    private double? _dockWidth;
    private string? _boardCaption;
    /// <summary>
    /// Last text written to each TextBlock. A control missing from it is always written on its
    /// first Set.
    /// </summary>
    private readonly Dictionary<TextBlock, string> _shown = new();
    /// <summary>
    /// Started at construction, so the first interval save comes twenty seconds after the panel is
    /// created, not after AttachMachine.
    /// </summary>
    private readonly Stopwatch _sinceSave = Stopwatch.StartNew();

    /// <summary>
    /// Empty until AttachMachine. While it is empty, saves and deletes do nothing.
    /// </summary>
    private string _batteryPath = string.Empty;
    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Lifetime figures from every banked session. Rebuilt only on attach, on reset or when
    /// Accumulate sees a rollover.
    /// </summary>
    private CabinetLifetimeStats _baseline = new();
    /// <summary>
    /// Rebuilt from _baseline and the latest session on every tick. The watermark fields are copied
    /// into it afterwards by FoldDrift.
    /// </summary>
    private CabinetLifetimeStats _life = new();
    /// <summary>
    /// The previous snapshot, which each new one is compared against to spot a cleared session.
    /// </summary>
    private CabinetAccountingSnapshot _lastSession = CabinetAccountingSnapshot.Empty;
    /// <summary>
    /// Watermarks of drift worked out from the panel's own stake and winnings figures.
    /// </summary>
    private readonly DriftWatermarks _liveDrift = new();
    /// <summary>
    /// Watermarks of drift worked out from the cabinet's turnover and winnings meters.
    /// </summary>
    private readonly DriftWatermarks _meterDrift = new();

    // The panels whose lifetimes are saved and reset together with this one's.
    public IList<StatsPanel> SiblingPanels { get; } = new List<StatsPanel>();

    public StatsPanel()
    {
        InitializeComponent();
    }

    /// <summary>The dock's current width, which decides the content column's width. Null until the
    /// operator has dragged the column, in which case the figures scale with the viewport.</summary>
    public double? DockWidth
    {
        get => _dockWidth;
        // Recomputes the zoom at once, because a change of dock width does not resize the scroller
        // that raises OnPanelSizeChanged.
        set { _dockWidth = value; UpdateZoom(); }
    }

    /// <summary>
    /// The machine this panel is about, named across the top of it. The heading is hidden while
    /// this is null or empty.
    /// </summary>
    public string? BoardCaption
    {
        get => _boardCaption;
        set
        {
            _boardCaption = value;
            BoardCaptionText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            Set(BoardCaptionText, value ?? string.Empty);
        }
    }

    /// <summary>Make the lifetime figures and their drift markers belong to one machine. Each
    /// station keeps its own, loaded from and saved to its own store.</summary>
    public void AttachMachine(string batteryPath)
    {
        // Throws for null, empty or whitespace paths, so the empty-path checks later only cover a
        // panel that was never attached.
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        // The battery already attached keeps its fold: its saved lifetime holds the session still
        // running, which loading it as the baseline would count a second time.
        if (string.Equals(batteryPath, _batteryPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _batteryPath = batteryPath;
        _baseline = CabinetLifetimeStatsStore.Load(batteryPath);
        _life = _baseline;
        // Cleared so the new machine's first snapshot is not compared with the previous machine's
        // figures, which could fake a rollover and bank the old machine's session into this one.
        _lastSession = CabinetAccountingSnapshot.Empty;

        _liveDrift.MaxLife = _baseline.MaxDriftPence;
        _liveDrift.MinLife = _baseline.MinDriftPence;
        // Session watermarks start empty and show as a dash until the first fold, while the
        // lifetime ones carry on from the stored values.
        _liveDrift.MaxSession = _liveDrift.MinSession = null;
        _meterDrift.MaxLife = _baseline.MaxMeterDriftPence;
        _meterDrift.MinLife = _baseline.MinMeterDriftPence;
        _meterDrift.MaxSession = _meterDrift.MinSession = null;
    }

    public event EventHandler? ClearSessionRequested;

    public void Update(CabinetSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Paints the snapshot's own Stats, the single-board case of UpdateBoard.
        UpdateBoard(snapshot, snapshot.Stats);
    }

    /// <summary>Paint one machine's accounting. Every panel takes this hand on every tick, so the
    /// lifetime, the drift watermarks and the file written to disk are the same whichever of them
    /// has the operator's eye; an unopened panel keeps the fold and skips only the painting.</summary>
    public void UpdateBoard(CabinetSnapshot snapshot, CabinetAccountingSnapshot stats)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(stats);

        // Must come before FoldDrift: FoldDrift reads the freshly rebuilt _life, and relies on a
        // rollover having already cleared the session watermarks.
        Accumulate(stats);
        FoldDrift(stats);

        // Persist on an interval rather than per tick: a power cut loses at most this much.
        if (_sinceSave.Elapsed >= SaveInterval)
        {
            SaveLifetime();
        }

        // Everything above runs even for a hidden panel, so its lifetime and watermarks never fall
        // behind. Only the painting is skipped.
        if (Visibility != Visibility.Visible)
        {
            return;
        }

        PaintPace(snapshot);
        Paint(stats);
    }

    /// <summary>
    /// Paint the top box: the figures taken across every station, painted from the whole snapshot
    /// rather than from one board.
    /// </summary>
    public void UpdateTopBox(CabinetSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Nothing is accumulated, folded or saved here. The top box only paints the totals from
        // the snapshot.
        if (Visibility != Visibility.Visible)
        {
            return;
        }
        PaintPace(snapshot);
        PaintTopBox(snapshot);
    }

    /// <summary>Show the top box's figures in place of one station's, aligned to the top of the
    /// page (see <see cref="UpdateZoom"/> for the width).</summary>
    public void ShowTopBoxContent()
    {
        StandardContent.Visibility = Visibility.Collapsed;
        ConnectionBlock.Visibility = Visibility.Visible;
        VerticalAlignment = VerticalAlignment.Top;
        // The resize handler is on the scroller, whose size does not change when one block is
        // swapped for the other, so the zoom is recomputed here.
        UpdateZoom();
    }

    public void ShowStandardContent()
    {
        ConnectionBlock.Visibility = Visibility.Collapsed;
        StandardContent.Visibility = Visibility.Visible;
        VerticalAlignment = VerticalAlignment.Stretch;
        UpdateZoom();
    }

    /// <summary>Save every panel's lifetime. The accounting is pushed to all of them on the one
    /// tick--not just to the one close to the operator--and so is the file each of them writes.</summary>
    public void SaveLifetime()
    {
        // Each sibling restarts its own stopwatch when it saves, so one panel's interval save
        // holds back the next save of every panel it reaches.
        foreach (var panel in SiblingPanels)
        {
            panel.SaveOwnLifetime();
        }
        SaveOwnLifetime();
    }

    public void ResetLifetime()
    {
        foreach (var panel in SiblingPanels)
        {
            panel.ResetOwnLifetime();
        }
        ResetOwnLifetime();
    }

    private void SaveOwnLifetime()
    {
        // An unattached panel returns without restarting the stopwatch. Its interval check then
        // stays true and calls SaveLifetime again on every tick.
        if (_batteryPath.Length == 0)
        {
            return;
        }
        CabinetLifetimeStatsStore.Save(_batteryPath, _life);
        _sinceSave.Restart();
    }

    private void ResetOwnLifetime()
    {
        _baseline = new CabinetLifetimeStats();
        _life = _baseline;
        _lastSession = CabinetAccountingSnapshot.Empty;
        _liveDrift.ClearAll();
        _meterDrift.ClearAll();
        if (_batteryPath.Length != 0)
        {
            // Deletes the stored file as well as zeroing memory, so a restart does not bring the
            // old lifetime back.
            CabinetLifetimeStatsStore.Delete(_batteryPath);
        }
        // The next interval save is a full interval away from the reset.
        _sinceSave.Restart();
    }

    /// <summary>
    /// Fold this session into the lifetime figures. The session figures are cumulative, so a lower
    /// reading means the driver cleared them and the old session is banked before the new one is added.
    /// </summary>
    private void Accumulate(CabinetAccountingSnapshot session)
    {
        // A drop in any one of these cumulative readings counts as a cleared session. For example,
        // GamesPlayed reading 3 after 50 banks the 50-game session before the 3-game one is added.
        bool rolledOver = session.GamesPlayed < _lastSession.GamesPlayed
                          || session.StakedPence < _lastSession.StakedPence
                          || session.WinningsPence < _lastSession.WinningsPence
                          || session.CashInPence < _lastSession.CashInPence
                          || session.HighestLosingSpins < _lastSession.HighestLosingSpins;
        if (rolledOver)
        {
            _baseline = _baseline.Add(_lastSession);
            // The session watermarks belong to the session that has just been banked, so they
            // start afresh. The lifetime watermarks carry on.
            _liveDrift.ClearSession();
            _meterDrift.ClearSession();
        }
        _lastSession = session;

        // Rebuilt from the baseline on each tick rather than added to, so the same cumulative
        // snapshot read twice is never counted twice.
        _life = _baseline.Add(session);
    }

    /// <summary>
    /// Carry the two drift watermarks across. They are folded from successive snapshots rather
    /// than read from the session, because a session can end while the program is shut: the value
    /// reached between the last look and the close would then have nobody left to record it.
    /// </summary>
    private void FoldDrift(CabinetAccountingSnapshot stats)
    {
        // With no positive target there is no drift, and the watermarks are left exactly as they
        // were.
        if (stats.TargetPercent is not int percent || percent <= 0)
        {
            return;
        }

        _liveDrift.Fold(
            CabinetAccountingSnapshot.CalculateDriftPence(percent, _life.StakedPence, _life.WinningsPence),
            CabinetAccountingSnapshot.CalculateDriftPence(percent, stats.StakedPence, stats.WinningsPence),
            machineCleared: _life.StakedPence == 0 && _life.WinningsPence == 0);

        // The meters' own basis, counted fresh while the meters' turnover and winnings are both zero.
        _meterDrift.Fold(
            CabinetAccountingSnapshot.CalculateDriftPence(
                percent, stats.MeterTurnoverPence, stats.MeterWinningsPence),
            CabinetAccountingSnapshot.CalculateDriftPence(
                percent, stats.SessionMeterTurnoverPence, stats.SessionMeterWinningsPence),
            machineCleared: stats.MeterTurnoverPence == 0 && stats.MeterWinningsPence == 0);

        // _life was replaced in Accumulate, so the watermarks are copied back into it on every
        // tick for SaveOwnLifetime to write.
        _life.MaxDriftPence = _liveDrift.MaxLife;
        _life.MinDriftPence = _liveDrift.MinLife;
        _life.MaxMeterDriftPence = _meterDrift.MaxLife;
        _life.MinMeterDriftPence = _meterDrift.MinLife;
    }

    /// <summary>
    /// The emulation's pace against real time, shown while the snapshot reports one and hidden otherwise.
    /// </summary>
    private void PaintPace(CabinetSnapshot snapshot)
    {
        if (snapshot.PacePercent is int pace)
        {
            Set(PaceText, $"{pace}% of real time");
            PaceRow.Visibility = Visibility.Visible;
        }
        else if (PaceRow.Visibility != Visibility.Collapsed)
        {
            // Collapses the row only when it is showing, so a snapshot with no pace does nothing
            // once the row is hidden.
            PaceRow.Visibility = Visibility.Collapsed;
        }
    }

    private void Paint(CabinetAccountingSnapshot stats)
    {
        Set(HopperText, $"{stats.CoinsDispensed:N0}");
        Set(CashboxText, Money(stats.CashInPence));
        Set(GamesText, $"{stats.GamesPlayed:N0}");

        // Comes from the lifetime figures, unlike the two rows below, which come from the current
        // session.
        Set(EverLosingText, $"{_life.HighestLosingSpinsEver:N0}");
        Set(HighestLosingText, $"{stats.HighestLosingSpins:N0}");
        Set(CurrentLosingText, $"{stats.CurrentLosingSpins:N0}");

        Set(WageredLifeText, Money(_life.StakedPence));
        Set(WageredSessText, Money(stats.StakedPence));
        Set(WinningsLifeText, Money(_life.WinningsPence));
        Set(WinningsSessText, Money(stats.WinningsPence));

        // Winnings minus stake, so a positive figure is player profit. For example, 9500 won on
        // 10000 staked gives -500, shown as "-£5.00" in the negative brush.
        long pnlLife = _life.WinningsPence - _life.StakedPence;
        SetProfit(PnlLifeText, pnlLife);
        SetProfit(PnlSessText, stats.ProfitAndLossPence);

        Set(PercentLifeText, Percent(_life.WinningsPence, _life.StakedPence));
        Set(PercentSessText, Percent(stats.WinningsPence, stats.StakedPence));

        PaintDrift(stats);

        Set(MeterGamesLifeText, $"{stats.MeterGamesPlayed:N0}");
        Set(MeterGamesSessText, $"{stats.SessionMeterGamesPlayed:N0}");
        // The meter rows in both columns come straight from the snapshot. None of them go through
        // _life or the saved store.
        Set(MeterTurnoverLifeText, Money(stats.MeterTurnoverPence));
        Set(MeterTurnoverSessText, Money(stats.SessionMeterTurnoverPence));
        Set(MeterCashInLifeText, Money(stats.MeterCashInPence));
        Set(MeterCashInSessText, Money(stats.SessionMeterCashInPence));
        Set(MeterWonLifeText, Money(stats.MeterWinningsPence));
        Set(MeterWonSessText, Money(stats.SessionMeterWinningsPence));
        Set(MeterFeatureLifeText, $"{stats.MeterFeatureStarted:N0}");
        Set(MeterPercentLifeText, Percent(stats.MeterWinningsPence, stats.MeterTurnoverPence));
        Set(MeterPercentSessText, Percent(stats.SessionMeterWinningsPence, stats.SessionMeterTurnoverPence));
        SetProfit(MeterPnlLifeText, stats.MeterWinningsPence - stats.MeterTurnoverPence);
        SetProfit(MeterPnlSessText, stats.SessionMeterWinningsPence - stats.SessionMeterTurnoverPence);

        // For example, 120 accepted with 3 refused shows "120 (3 refused)". With no refusals it
        // shows the bare count.
        Set(CoinsInText, stats.CoinsRefused > 0
            ? $"{stats.CoinsAccepted:N0} ({stats.CoinsRefused:N0} refused)"
            : $"{stats.CoinsAccepted:N0}");
        Set(CoinsPaidText, $"{stats.CoinsDispensed:N0}");

        SetShown(MeterUnverifiedText, !stats.MetersLocated);
        SetShown(MeterFrozenText, stats.DeviceErrorLatched);

        Set(CreditText, Money(stats.CreditPence));
        Set(BankText, Money(stats.BankPence));
        // A dash while the board is not playable, in place of a stake figure.
        Set(StakeText, stats.Playable ? Money(stats.StakePence) : "-");
    }

    private void PaintDrift(CabinetAccountingSnapshot stats)
    {
        // Every drift row, caption included, is shown or hidden together. Hidden values keep their
        // old text, which comes back into view with the rows.
        bool defined = stats.TargetPercent is int p && p > 0;
        SetShown(DriftCaptionText, defined);
        SetShown(DriftLifeText, defined);
        SetShown(DriftSessText, defined);
        SetShown(MaxDriftCaptionText, defined);
        SetShown(MaxDriftLifeText, defined);
        SetShown(MaxDriftSessText, defined);
        SetShown(MinDriftCaptionText, defined);
        SetShown(MinDriftLifeText, defined);
        SetShown(MinDriftSessText, defined);
        SetShown(MeterDriftCaptionText, defined);
        SetShown(MeterDriftLifeText, defined);
        SetShown(MeterDriftSessText, defined);
        SetShown(MeterMaxDriftCaptionText, defined);
        SetShown(MeterMaxDriftLifeText, defined);
        SetShown(MeterMaxDriftSessText, defined);
        SetShown(MeterMinDriftCaptionText, defined);
        SetShown(MeterMinDriftLifeText, defined);
        SetShown(MeterMinDriftSessText, defined);

        if (stats.TargetPercent is not int percent || percent <= 0)
        {
            // With no percentage plug fitted there is no target payout % for drift to be
            // measured against -- say why rather than leaving the rows as a bare, unexplained dash.
            Set(DriftNoteText, "No percentage plug fitted, so the machine has no target payout %.");
            return;
        }

        SetProfit(DriftLifeText,
            CabinetAccountingSnapshot.CalculateDriftPence(percent, _life.StakedPence, _life.WinningsPence));
        SetProfit(DriftSessText,
            CabinetAccountingSnapshot.CalculateDriftPence(percent, stats.StakedPence, stats.WinningsPence));
        Set(MaxDriftLifeText, MoneyOrDash(_liveDrift.MaxLife));
        Set(MaxDriftSessText, MoneyOrDash(_liveDrift.MaxSession));
        Set(MinDriftLifeText, MoneyOrDash(_liveDrift.MinLife));
        Set(MinDriftSessText, MoneyOrDash(_liveDrift.MinSession));

        // The same figures off the cabinet's own turnover and winnings meters.
        SetProfit(MeterDriftLifeText, CabinetAccountingSnapshot.CalculateDriftPence(
            percent, stats.MeterTurnoverPence, stats.MeterWinningsPence));
        SetProfit(MeterDriftSessText, CabinetAccountingSnapshot.CalculateDriftPence(
            percent, stats.SessionMeterTurnoverPence, stats.SessionMeterWinningsPence));
        Set(MeterMaxDriftLifeText, MoneyOrDash(_meterDrift.MaxLife));
        Set(MeterMaxDriftSessText, MoneyOrDash(_meterDrift.MaxSession));
        Set(MeterMinDriftLifeText, MoneyOrDash(_meterDrift.MinLife));
        Set(MeterMinDriftSessText, MoneyOrDash(_meterDrift.MinSession));

        Set(DriftNoteText, $"Target {percent}%, set by the machine's percentage plug.");
    }

    /// <summary>The top box's figures: how many stations are trading, the master's LED text and
    /// feature meter, and the totals taken across every board.</summary>
    private void PaintTopBox(CabinetSnapshot snapshot)
    {
        var boards = snapshot.Boards;
        int trading = boards.Count(board => board.Stats.Playable);
        Set(StationsLinkedText, $"{trading} of {boards.Count}");
        // Null, empty or whitespace-only LED text shows as a dash, and anything else is shown
        // trimmed.
        string led = snapshot.LedText?.Trim() is { Length: > 0 } led2 ? led2 : "-";
        Set(TopBoxLedText, led);
        Set(MasterFeatureText, $"{snapshot.MasterStats.MeterFeatureStarted:N0}");
        Set(ConnectionNoteText, TopBoxNote(snapshot, trading));

        var totals = snapshot.Totals;
        Set(TotalGamesText, $"{totals.GamesPlayed:N0}");
        Set(TotalWageredText, Money(totals.StakedPence));
        Set(TotalWinningsText, Money(totals.WinningsPence));
        Set(TotalCashInText, Money(totals.CashInPence));
        Set(TotalCoinsPaidText, $"{totals.CoinsDispensed:N0}");
        Set(TotalPercentText, Percent(totals.WinningsPence, totals.StakedPence));
        SetProfit(TotalPnlText, totals.ProfitAndLossPence);
    }

    /// <summary>
    /// The line under the station count: why a station that is not trading has no figures yet,
    /// and whether the master's feature meter is still unconfirmed. Empty when neither applies.
    /// </summary>
    private static string TopBoxNote(CabinetSnapshot snapshot, int trading)
    {
        // Any station that is not playable adds the first sentence, so "3 of 4" trading produces
        // it.
        string note = trading < snapshot.Boards.Count
            ? "A station that is not trading has not published a price of play yet: it is either "
            + "still starting up or held in a fault."
            : string.Empty;

        if (!snapshot.MasterStats.MetersLocated)
        {
            if (note.Length > 0)
            {
                // When both conditions apply, the two sentences are joined by a single space.
                note += " ";
            }
            note += "The feature meter's address was located on the reference machine and has not "
                  + "been confirmed on this program.";
        }

        return note;
    }

    private void Set(TextBlock target, string text)
    {
        // Only touch the control when the value has changed, so the tick does not re-layout text.
        if (_shown.TryGetValue(target, out string? previous) && previous == text)
        {
            return;
        }
        _shown[target] = text;
        target.Text = text;
    }

    private static void SetShown(FrameworkElement target, bool shown)
    {
        Visibility want = shown ? Visibility.Visible : Visibility.Collapsed;
        if (target.Visibility != want)
        {
            target.Visibility = want;
        }
    }

    private void SetProfit(TextBlock target, long pence)
    {
        string text = Money(pence);
        // The brush is skipped along with an unchanged text. This holds because the text fixes the
        // sign: only negatives carry "-", and only zero reads "£0.00".
        if (_shown.TryGetValue(target, out string? previous) && previous == text)
        {
            return;
        }
        Set(target, text);
        // Throws if any of the three brush keys is missing from the application resources or is
        // not a SolidColorBrush.
        target.Foreground = (SolidColorBrush)Application.Current.Resources[
            pence > 0 ? "PnlPositiveBrush" :
            pence < 0 ? "PnlNegativeBrush" : "TextPrimaryBrush"];
    }

    private static string Money(long pence)
    {
        string sign = pence < 0 ? "-" : string.Empty;
        // Math.Abs throws OverflowException for long.MinValue, the one long with no positive
        // counterpart.
        long absolute = Math.Abs(pence);
        // Whole pounds with group separators, then two-digit pence. For example, -123456 gives
        // "-£1,234.56" and 5 gives "£0.05".
        return $"{sign}£{absolute / 100:N0}.{absolute % 100:00}";
    }

    private static string MoneyOrDash(long? pence) => pence is null ? "-" : Money(pence.Value);

    /// <summary>
    /// For example, 950 won on 1000 staked gives "95.0%". A stake of zero or below gives a dash
    /// rather than dividing by it.
    /// </summary>
    private static string Percent(long won, long staked) =>
        staked > 0 ? $"{won * 100.0 / staked:F1}%" : "-";

    private void OnClearSessionClick(object sender, RoutedEventArgs e)
    {
        // Both Clear session buttons come here. The panel only raises the event and changes none
        // of its own figures.
        ClearSessionRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateZoom();
    }

    /// <summary>
    /// Grow the figures to use a wide page -- see <see cref="MaxUserWidth"/> and <see cref="MaxAutoZoom"/>.
    ///
    /// The target width comes from the dock when the operator has dragged its divider, clamped
    /// between the content's own width and <see cref="MaxUserWidth"/>. With no drag it is the
    /// content's width scaled by the viewport's height over the content's, between 1.0 and
    /// <see cref="MaxAutoZoom"/>.
    /// </summary>
    private void UpdateZoom()
    {
        // Returns quietly while any named element is missing.
        if (ContentRoot is null || ContentZoom is null || Scroller is null)
        {
            return;
        }
        double height = ContentRoot.ActualHeight;
        double contentWidth = ContentRoot.ActualWidth;
        double viewport = Scroller.ViewportHeight;
        // Zero sizes mean layout has not measured the content yet. A zero height would also make
        // the ratio below infinite.
        if (height <= 0 || contentWidth <= 0 || viewport <= 0)
        {
            return;
        }

        // Math.Clamp throws when its minimum exceeds its maximum, so the dock branch relies on the
        // content width staying at or below MaxUserWidth. For example, a 400 dock gives 376. With
        // no dock, a 900 viewport over 600 of content scales 360 by 1.5 to 540, and a ratio of 2
        // is capped at 1.6, giving 576.
        double width = _dockWidth is double dock
            ? Math.Clamp(dock - DockChrome, contentWidth, MaxUserWidth)
            : contentWidth * Math.Clamp(viewport / height, 1.0, MaxAutoZoom);
        // The Viewbox's width starts unset (NaN), so it is always written once. After that,
        // changes of half a pixel or less are ignored so layout does not churn.
        if (double.IsNaN(ContentZoom.Width) || Math.Abs(ContentZoom.Width - width) > 0.5)
        {
            ContentZoom.Width = width;
        }
    }
}
