/*
 * Runs an emulated cabinet on a single background thread: a master board on its own, or a master
 * with linked stations stepped in lockstep. UI-side callers either set volatile flags or queue
 * closures on _commands. The engine thread runs those closures between batches against the current
 * RunningCabinet. Run repeats RunOnePowerUp while a restart is requested. Each power-up builds the
 * boards and restores full state or battery, then loops through commissioning, stepping,
 * accounting, logging, autoplay, pacing and snapshot publishing. On exit, PersistOnExit uses the
 * pending RestartKind to decide which files to save, delete or replace before the next power-up.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Dalvidex.Core;
using Dalvidex.Core.Audio;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Memory;
using Dalvidex.Core.Programs;
using Dalvidex.Core.Soak;
using Dalvidex.Core.State;
using Dalvidex.Core.Storage;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// Runs the cabinet's machines on one thread and publishes immutable snapshots for the WinUI model.
/// </summary>
public sealed class EmulatorHost : IDisposable
{
    /// <summary>
    /// Per-identity game logs, opened by OpenActivitySession and closed by CloseActivitySession.
    /// Both stay null when the store cannot be created, and RecordActivityGame then does nothing.
    /// </summary>
    private ActivityLog? _activityLog;
    private PlayStatsLog? _playStatsLog;
    private string? _activitySessionKey;

    // Volatile: read on the engine thread, written from the UI.
    private volatile bool _recordPlayStatsEnabled;

    /// <summary>
    /// Baselines that turn the accounting's cumulative totals into per-game deltas for each
    /// activity row. They are zeroed at every power-up, when fresh accounting objects are built.
    /// </summary>
    private int _lastLoggedGamesPlayed;
    private long _lastWinningsPence;
    private long _lastCashInPence;
    private long _lastCoinsAccepted;
    private long _lastCoinsRefused;
    private long _lastCoinsDispensed;

    /// <summary>How long a reel's step count must stay unchanged before a stop is logged.</summary>
    private const long ReelStopQuietCycles = 10_000_000L;

    /// <summary>
    /// The emulated clock rate, used everywhere to convert cycles to milliseconds: ClockHz / 1000
    /// is 40,000 cycles per millisecond. At this rate the 10,000,000-cycle reel quiet period above
    /// is 250 ms of emulated time.
    /// </summary>
    private const int ClockHz = 40_000_000;
    /// <summary>
    /// Instructions per batch for a lone board. The snapshot intervals are in wall milliseconds,
    /// and boot publishes less often than running play. DisplayByteLimit caps the raw display dump.
    /// </summary>
    private const int BatchInstructions = 25_000;
    private const int BootSnapshotIntervalMs = 100;
    private const int RunSnapshotIntervalMs = 16;
    private const int VideoFrameIntervalMs = 50;
    private const int DisplayByteLimit = 320;
    private const int DefaultInputPulseMs = 120;
    /// <summary>
    /// The pace warning triggers below 0.8 × 40 MHz = 32 MHz, and only after 3,000 ms of continuous
    /// slowness.
    /// </summary>
    private const double PaceWarningFraction = 0.8;
    private const long PaceWarningMilliseconds = 3000L;

    /// <summary>
    /// _publishedSnapshot is written only with Volatile.Write, by the constructor and the engine
    /// thread, and read with Volatile.Read in TryGetSnapshot. _disposed and _started are touched
    /// only by the owning caller.
    /// </summary>
    private readonly Thread _thread;
    private CabinetSnapshot _publishedSnapshot;
    private volatile bool _fast;
    private volatile bool _paused;
    private bool _disposed;
    private bool _started;

    /// <summary>Boot-time clock answerer for a cabinet that has no battery to restore.</summary>
    private CommissioningDriver? _commissioning;

    private volatile StandInMaster? _standIn;

    /// <summary>Last text shown on the display while still booting, kept once the message scrolls away.</summary>
    private string? _lastDisplayMessage;
    /// <summary>
    /// Flags written by the UI and read by the engine each batch. Being volatile, a change is seen
    /// on the next batch without a lock.
    /// </summary>
    private volatile bool _muted;
    private volatile bool _autoplay;
    private volatile bool _autoplayActivationPending;
    /// <summary>
    /// Nonzero ends RunMachineLoop after the current batch. Run clears it before each power-up, and
    /// PersistOnExit reads it to choose what to save.
    /// </summary>
    private volatile int _restartRequest; // RestartKind, read cross-thread.
    /// <summary>
    /// Board value that Addressed expands to the master followed by every station.
    /// </summary>
    public const int AllBoards = -1;
    /// <summary>
    /// Each result string is a message, then '|', then Environment.TickCount64 at the time it was
    /// set. Two results with the same text therefore still compare unequal.
    /// </summary>
    private volatile string? _lastRamDumpPath;
    private volatile string? _lastSnapshotResult;
    private volatile string? _pendingBatteryRestore;
    private volatile bool _audioAudible;
    private volatile int _audioSampleRateHz;
    private volatile string? _autoplayStopNotice;
    private volatile string? _lastRewindResult;

    /// <summary>The game the rewind point was captured against; zero before the machine's first game.</summary>
    private int _rewindBoundaryGameNumber;

    /// <summary>Stop when the game count reaches this, counted from the activation.</summary>
    private int? _stopAutoplayAfterGames;

    /// <summary>Stop when LIVE falls this many pence behind what the target owes.</summary>
    private long? _stopAutoplayAtDriftPence;

    /// <summary>
    /// Guarded by _autoplayOptionsLock together with the two stop limits. ApplyAutoplayOptions
    /// copies all three at once.
    /// </summary>
    private bool _collectBankOnlyAtZeroCredit;

    /// <summary>
    /// Created in Start once the thread is running, and disposed first in Dispose.
    /// </summary>
    private MachineSoundPump? _soundPump;

    /// <summary>
    /// Replaced only on the engine thread, in PersistOnExit, when a RebindScope restart ends a
    /// power-up.
    /// </summary>
    private CabinetProfile _profile;

    /// <summary>
    /// Set by RequestRebindScope and consumed once by PersistOnExit.
    /// </summary>
    private CabinetProfile? _pendingProfile;

    /// <summary>
    /// Supplies the battery and machine-state paths. It is disposed when a rebind swaps it for a
    /// different claim, and again in Dispose.
    /// </summary>
    private volatile CabinetClaim _claim;
    private CabinetClaim? _pendingClaim;
    /// <summary>
    /// Each station profile paired with the battery path the current claim resolves for it. It is
    /// rebuilt whenever the profile or claim changes.
    /// </summary>
    private volatile (CabinetStationProfile Profile, string BatteryPath)[] _claimedStations;
    /// <summary>
    /// Accounting for the first autoplay seat's board: the master on a single cabinet, the first
    /// station on a linked one. It feeds the activity log and the headline snapshot stats.
    /// </summary>
    private CabinetAccounting? _accounting;

    /// <summary>The board whose games feed the activity log.</summary>
    private Machine? _accountedMachine;

    /// <summary>
    /// RunnerBatchCycles is 200,000 / 40,000 = 5 ms of emulated time per linked batch.
    /// MaxThrottleDebtMs is the furthest the throttle lets emulation lag the wall clock before it
    /// stops trying to catch up.
    /// </summary>
    internal const int MasterBoard = 0;
    private const long RunnerBatchCycles = 200_000L;
    private const double MaxThrottleDebtMs = 100d;

    /// <summary>
    /// Windows multimedia timer API. Run requests 1 ms resolution so the throttle's short
    /// Thread.Sleep calls land close to their target, and releases it in its finally block.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint period);

    /// <summary>
    /// Gates only the write of activity rows. RecordActivityGame still computes rows and advances
    /// its baselines while this is off.
    /// </summary>
    public bool ActivityLoggingEnabled
    {
        get => _activityLoggingEnabled;
        set => _activityLoggingEnabled = value;
    }

    /// <summary>
    /// Gates only the play-stats emission. It is read on the engine thread, so a change applies
    /// from the next finished game.
    /// </summary>
    public bool RecordPlayStatsEnabled
    {
        get => _recordPlayStatsEnabled;
        set => _recordPlayStatsEnabled = value;
    }

    /// <summary>
    /// Called from RunOnePowerUp after new accounting objects are built, and whenever the session
    /// accounting is cleared. The first game after either is then measured from zero.
    /// </summary>
    private void ResetActivityTracking()
    {
        _lastLoggedGamesPlayed = 0;
        _lastWinningsPence = 0;
        _lastCashInPence = 0;
        _lastCoinsAccepted = 0;
        _lastCoinsRefused = 0;
        _lastCoinsDispensed = 0;
    }

    /// <summary>
    /// Opens the activity log for the running programme. The profile's layout, when it has one, is
    /// the machine's identity; otherwise its ROM hash is. Idempotent for the same identity.
    /// </summary>
    private void OpenActivitySession()
    {
        // The layout id wins when present, so two ROM builds sharing a layout log into one machine
        // record. A profile with no layout falls back to its ROM hash.
        string key = _profile.LayoutId ?? _profile.RomSha256;
        if (_activityLog is not null && string.Equals(_activitySessionKey, key, StringComparison.Ordinal))
        {
            return;
        }

        // Only one session is ever open. A changed identity closes the old logs before anything
        // new is opened.
        CloseActivitySession();
        if (key.Length == 0)
        {
            // No identity yet, so there is no machine record for the session to attach to.
            return;
        }

        // The key is stored before the logs are created. A failed open therefore still counts as
        // this identity, and later calls for the same key return early without retrying.
        _activitySessionKey = key;
        try
        {
            // Both logs are created inside one try. A failure of either leaves both fields null.
            _activityLog = new ActivityLog(
                Path.Combine(DalvidexStorage.LogsDirectory, "activity.db"),
                _profile.LayoutId,
                _profile.Name,
                _profile.RomSha256,
                IsScratchSession);

            _playStatsLog = new PlayStatsLog(_profile.Name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A store that cannot be created logs nothing; live play is unaffected.
            try
            {
                _activityLog?.Dispose();
            }
            catch (IOException)
            {
            }

            _activityLog = null;
            _playStatsLog = null;
        }
    }

    /// <summary>
    /// IOException on dispose is swallowed so shutdown and re-open continue. The fields are cleared
    /// either way, so the next OpenActivitySession starts fresh.
    /// </summary>
    private void CloseActivitySession()
    {
        try
        {
            _activityLog?.Dispose();
        }
        catch (IOException)
        {
        }

        _activityLog = null;
        _activitySessionKey = null;

        try
        {
            _playStatsLog?.Dispose();
        }
        catch (IOException)
        {
        }

        _playStatsLog = null;
    }

    /// <summary>Records the latest finished game since the last activity row.</summary>
    private void RecordActivityGame(Machine machine)
    {
        // Needs accounting and at least one open log; otherwise there is nowhere to write.
        if (_accounting is null || (_activityLog is null && _playStatsLog is null))
        {
            return;
        }

        // Only the latest finished game gets a row. If the total jumped from 5 to 7 since the last
        // call, one row for game 7 is written, and its deltas cover both games.
        int total = _accounting.GamesPlayed;
        if (total == _lastLoggedGamesPlayed)
        {
            return;
        }

        _lastLoggedGamesPlayed = total;
        CabinetAccountingSnapshot snapshot = _accounting.Capture();
        // The second field is emulated elapsed time: 80,000,000 cycles / 40,000 = 2,000 ms. Money
        // deltas are cast to int, and reel positions are joined with commas in board order.
        var row = new ActivityLog.GameRow(
            total,
            machine.Cpu.Cycles / (ClockHz / 1000),
            snapshot.StakePence,
            (int)(snapshot.WinningsPence - _lastWinningsPence),
            (int)(snapshot.CashInPence - _lastCashInPence),
            snapshot.CreditPence,
            snapshot.BankPence,
            snapshot.CoinsAccepted - _lastCoinsAccepted,
            snapshot.CoinsRefused - _lastCoinsRefused,
            snapshot.CoinsDispensed - _lastCoinsDispensed,
            string.Join(',', machine.Bus.Fpga.Reels.Select(reel => reel.Position)),
            snapshot.TargetPercent);
        // Baselines advance even when both logging flags are off. Switching a log on later does
        // not fold the whole gap into one row.
        _lastWinningsPence = snapshot.WinningsPence;
        _lastCashInPence = snapshot.CashInPence;
        _lastCoinsAccepted = snapshot.CoinsAccepted;
        _lastCoinsRefused = snapshot.CoinsRefused;
        _lastCoinsDispensed = snapshot.CoinsDispensed;

        if (_activityLoggingEnabled)
        {
            _activityLog?.LogGame(in row);
        }

        if (_recordPlayStatsEnabled)
        {
            _playStatsLog?.EmitGame(in row);
        }
    }

    /// <summary>
    /// Rebuilds the per-board state at each power-up, with arrays sized to each board's reel count.
    /// Boards without an entry are skipped by RecordBoardSignals.
    /// </summary>
    private void ResetChannelLogging(RunningCabinet cabinet)
    {
        _channelLogStates.Clear();
        AddChannelLogState(MasterBoard, cabinet.Master);
        foreach ((int board, Machine machine) in cabinet.Stations)
        {
            AddChannelLogState(board, machine);
        }
    }

    private void AddChannelLogState(int board, Machine machine)
    {
        int reelCount = machine.Bus.Fpga.Reels.Count;
        // All arrays start at zero. A reel whose TotalStepCount is already nonzero is therefore
        // seen as moving on the first pass.
        _channelLogStates[board] = new ChannelLoggingBoardState
        {
            ReelStepCounts = new long[reelCount],
            ReelLastMoveCycles = new long[reelCount],
            ReelMoving = new bool[reelCount],
            ReelPositions = new int[reelCount],
        };
    }

    private void RecordChannelSignals(RunningCabinet cabinet)
    {
        RecordBoardSignals(MasterBoard, cabinet.Master);
        foreach ((int board, Machine machine) in cabinet.Stations)
        {
            RecordBoardSignals(board, machine);
        }
    }

    /// <summary>
    /// Every recorder runs whether or not its channel is on, so each one keeps its baselines
    /// current. Turning a channel on later logs only events from then onward.
    /// </summary>
    private void RecordBoardSignals(int board, Machine machine)
    {
        if (!_channelLogStates.TryGetValue(board, out ChannelLoggingBoardState? state))
        {
            return;
        }

        RecordGameSignals(board, state, LogManager.IsEnabled(LogChannel.Game));
        RecordCcTalkSignals(board, machine, state, LogManager.IsEnabled(LogChannel.CcTalk));
        RecordReelSignals(board, machine, state, LogManager.IsEnabled(LogChannel.Reels));
        RecordErrorSignals(board, machine, state, LogManager.IsEnabled(LogChannel.Errors));
    }

    private void RecordGameSignals(int board, ChannelLoggingBoardState state, bool enabled)
    {
        // Boards without accounting, which should not occur after BuildBoardAccounting, log
        // nothing.
        CabinetAccounting? accounting = AccountingForBoard(board);
        if (accounting is null)
        {
            return;
        }

        CabinetAccountingSnapshot snapshot = accounting.Capture();
        // While unseeded or not playable, the baselines are copied without logging. GameSeeded
        // takes the Playable value, so the first playable snapshot only seeds and logging starts
        // on the next call. Becoming unplayable seeds again later.
        if (!state.GameSeeded || !snapshot.Playable)
        {
            state.GameSeeded = snapshot.Playable;
            state.GamesPlayed = snapshot.GamesPlayed;
            state.CreditPence = snapshot.CreditPence;
            state.BankPence = snapshot.BankPence;
            state.WinningsPence = snapshot.WinningsPence;
            return;
        }

        // Games and winnings are logged only when they rise. Credit and bank are logged on any
        // change, for example "credit=100p->80p" after a 20p stake.
        if (enabled && snapshot.GamesPlayed > state.GamesPlayed)
        {
            LogManager.Write(LogChannel.Game,
                $"board={board} game={snapshot.GamesPlayed} start stake_taken={snapshot.StakePence}p");
        }

        if (enabled && snapshot.WinningsPence > state.WinningsPence)
        {
            LogManager.Write(LogChannel.Game,
                $"board={board} win={snapshot.WinningsPence - state.WinningsPence}p " +
                $"session_winnings={snapshot.WinningsPence}p");
        }

        if (enabled && snapshot.CreditPence != state.CreditPence)
        {
            LogManager.Write(LogChannel.Game,
                $"board={board} credit={state.CreditPence}p->{snapshot.CreditPence}p");
        }

        if (enabled && snapshot.BankPence != state.BankPence)
        {
            LogManager.Write(LogChannel.Game,
                $"board={board} bank={state.BankPence}p->{snapshot.BankPence}p");
        }

        // Baselines are copied whether or not the channel is enabled.
        state.GamesPlayed = snapshot.GamesPlayed;
        state.CreditPence = snapshot.CreditPence;
        state.BankPence = snapshot.BankPence;
        state.WinningsPence = snapshot.WinningsPence;
    }

    private static void RecordCcTalkSignals(int board, Machine machine, ChannelLoggingBoardState state, bool enabled)
    {
        // Only the acceptor and the first hopper are traced.
        CcTalkCoinAcceptor acceptor = machine.Bus.Mbar.CoinAcceptor;
        CcTalkHopper hopper = machine.Bus.Mbar.HopperA;
        // While disabled, the running totals are adopted so enabling later does not replay old
        // exchanges.
        if (!enabled)
        {
            state.ValidatorExchangeCount = acceptor.TotalExchangeCount;
            state.HopperExchangeCount = hopper.TotalExchangeCount;
            return;
        }

        RecordExchanges(board, "validator", acceptor.TotalExchangeCount, acceptor.Exchanges, ref state.ValidatorExchangeCount);
        RecordExchanges(board, "hopper", hopper.TotalExchangeCount, hopper.Exchanges, ref state.HopperExchangeCount);
    }

    private static void RecordExchanges(
        int board,
        string device,
        long total,
        IReadOnlyList<CcTalkExchange> exchanges,
        ref long previousTotal)
    {
        // No new exchanges, or a total that went backwards after a restore, simply resets the
        // baseline.
        if (total <= previousTotal)
        {
            previousTotal = total;
            return;
        }

        // The device keeps only a bounded recent list. For example, baseline 10, total 15 and 3
        // retained entries log "exchanges_skipped=2" and then the last 3 entries.
        long added = total - previousTotal;
        int retained = (int)Math.Min(added, exchanges.Count);
        if (added > retained)
        {
            LogManager.Write(LogChannel.CcTalk, $"board={board} device={device} exchanges_skipped={added - retained}");
        }

        for (int index = exchanges.Count - retained; index < exchanges.Count; index++)
        {
            CcTalkExchange exchange = exchanges[index];
            // The header is request byte 3, or "?" when the request is shorter than four bytes.
            string header = exchange.Request.Length > 3 ? exchange.Request[3].ToString() : "?";
            LogManager.Write(LogChannel.CcTalk,
                $"board={board} device={device} cycle={exchange.Cycle} header={header} " +
                $"request={Convert.ToHexString(exchange.Request)} " +
                $"response={Convert.ToHexString(exchange.Response)}");
        }

        previousTotal = total;
    }

    private static void RecordReelSignals(int board, Machine machine, ChannelLoggingBoardState state, bool enabled)
    {
        // Movement is detected by a change in TotalStepCount, not Position. A stop is declared
        // after ReelStopQuietCycles (250 ms emulated) without a step.
        long cycles = machine.Cpu.Cycles;
        IReadOnlyList<ReelMechanism> reels = machine.Bus.Fpga.Reels;
        for (int index = 0; index < reels.Count; index++)
        {
            ReelMechanism reel = reels[index];
            if (reel.TotalStepCount != state.ReelStepCounts[index])
            {
                // The start line reports the stored position, which is where the reel stood before
                // this movement began.
                if (enabled && !state.ReelMoving[index])
                {
                    LogManager.Write(LogChannel.Reels,
                        $"board={board} reel={reel.Index} start position={state.ReelPositions[index]}");
                }

                state.ReelMoving[index] = true;
                state.ReelLastMoveCycles[index] = cycles;
                state.ReelStepCounts[index] = reel.TotalStepCount;
                state.ReelPositions[index] = reel.Position;
            }
            else if (state.ReelMoving[index] && cycles - state.ReelLastMoveCycles[index] >= ReelStopQuietCycles)
            {
                if (enabled)
                {
                    LogManager.Write(LogChannel.Reels,
                        $"board={board} reel={reel.Index} stop position={reel.Position} " +
                        $"steps={reel.TotalStepCount}");
                }

                state.ReelMoving[index] = false;
            }

            // While the channel is off, positions are kept current. A start logged after enabling
            // then shows the reel's latest resting place.
            if (!enabled)
            {
                state.ReelPositions[index] = reel.Position;
            }
        }
    }

    /// <summary>
    /// DeviceErrorCount indexes the capture list, so only captures appended since the last call are
    /// logged. While disabled, the index jumps to the end.
    /// </summary>
    private static void RecordErrorSignals(int board, Machine machine, ChannelLoggingBoardState state, bool enabled)
    {
        IReadOnlyList<DeviceErrorCapture> captures = machine.DeviceErrorCaptures;
        if (!enabled)
        {
            state.DeviceErrorCount = captures.Count;
            return;
        }

        for (int index = state.DeviceErrorCount; index < captures.Count; index++)
        {
            DeviceErrorCapture capture = captures[index];
            LogManager.Write(LogChannel.Errors,
                $"board={board} device_error={capture.DeviceId} cycle={capture.Cycle} " +
                $"pc=0x{capture.Pc:X8} fault_bitmap=0x{capture.FaultBitmap:X8}");
        }

        state.DeviceErrorCount = captures.Count;
    }

    /// <summary>
    /// Each driver counter is compared with its previous value in the board's state, and one line
    /// reports the increase, for example "press START x2".
    /// </summary>
    private void RecordAutoplaySignals(AutoplaySeat seat)
    {
        if (!_channelLogStates.TryGetValue(seat.Board, out ChannelLoggingBoardState? state))
        {
            return;
        }

        bool enabled = LogManager.IsEnabled(LogChannel.Autoplay);
        CabinetAutoplay driver = seat.Driver;

        RecordAutoplayCounter(seat.Board, enabled, "press START", driver.StartPresses, ref state.StartPresses);
        RecordAutoplayCounter(seat.Board, enabled, "press NUDGE", driver.NudgePresses, ref state.NudgePresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision nudge to a win", driver.NudgeWinPresses, ref state.NudgeWinPresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision nudge towards a win", driver.NudgePartialPresses, ref state.NudgePartialPresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision nudge without a known reel band", driver.NudgeUnaimedPresses, ref state.NudgeUnaimedPresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision take hold offer", driver.HoldOffersTaken, ref state.HoldOffersTaken);
        RecordAutoplayCounter(seat.Board, enabled, "decision decline hold offer", driver.HoldOffersDeclined, ref state.HoldOffersDeclined);
        RecordAutoplayCounter(seat.Board, enabled, "press HOLD", driver.HoldPresses, ref state.HoldPresses);
        RecordAutoplayCounter(seat.Board, enabled, "hold confirmed", driver.HoldsConfirmed, ref state.HoldsConfirmed);
        RecordAutoplayCounter(seat.Board, enabled, "retry HOLD", driver.HoldRetries, ref state.HoldRetries);
        RecordAutoplayCounter(seat.Board, enabled, "abandon HOLD", driver.HoldsAbandoned, ref state.HoldsAbandoned);
        RecordAutoplayCounter(seat.Board, enabled, "abandon hold offer after reel movement", driver.HoldOffersAbandonedOnMovement, ref state.HoldOffersAbandonedOnMovement);
        RecordAutoplayCounter(seat.Board, enabled, "press CANCEL to collect", driver.CollectPresses, ref state.CollectPresses);
        RecordAutoplayCounter(seat.Board, enabled, "feed validator channel 1", seat.CoinsFed, ref state.CoinsFed);
    }

    /// <summary>
    /// Overloads for int and long counters. The previous value is always overwritten, so a counter
    /// that falls logs nothing and becomes the new baseline.
    /// </summary>
    private static void RecordAutoplayCounter(int board, bool enabled, string action, int current, ref int previous)
    {
        if (enabled && current > previous)
        {
            LogManager.Write(LogChannel.Autoplay, $"board={board} {action} x{current - previous}");
        }

        previous = current;
    }

    private static void RecordAutoplayCounter(int board, bool enabled, string action, long current, ref long previous)
    {
        if (enabled && current > previous)
        {
            LogManager.Write(LogChannel.Autoplay, $"board={board} {action} x{current - previous}");
        }

        previous = current;
    }

    /// <summary>
    /// Activity rows are written by default, and play stats are off until enabled.
    /// </summary>
    private volatile bool _activityLoggingEnabled = true;
    private readonly Dictionary<int, ChannelLoggingBoardState> _channelLogStates = new();
    /// <summary>
    /// Per-board cache of the last captured video frames and the tick they were taken at.
    /// VideoFramesFor uses it to rate-limit captures.
    /// </summary>
    private readonly Dictionary<int, (long At, CalypsoFrame[] Frames)> _videoFrames = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Closures from any thread, run in order by DrainCommands on the engine thread against the
    /// cabinet current at that moment. A closure still queued when a power-up ends runs against the
    /// next power-up's boards.
    /// </summary>
    private readonly ConcurrentQueue<Action<RunningCabinet>> _commands = new();

    /// <summary>One commissioning driver per station board that still awaits its clock.</summary>
    private readonly Dictionary<int, CommissioningDriver> _stationCommissioning = new();
    /// <summary>
    /// Both maps are rebuilt in BuildRunningCabinet. Seats exist only for stations whose program
    /// carries community code, and RunMachine turns them into the link's seat list.
    /// </summary>
    private readonly Dictionary<int, WallConfiguratorSchedule> _stationConfigurators = new();
    private readonly Dictionary<int, int> _stationSeats = new();
    private volatile int _volume = 100;
    private volatile bool _machineSoundsEnabled = true;
    private volatile int _machineSoundsVolume = 50;
    /// <summary>
    /// Shared between the engine, which captures and restores, and the UI, which lists frames.
    /// Every access goes through _gameRewindLock.
    /// </summary>
    private readonly GameRewindBuffer _gameRewind = new(20, 32 * 1024 * 1024);
    private readonly object _gameRewindLock = new();
    private readonly object _autoplayOptionsLock = new();
    /// <summary>
    /// Fed the emulation speed ratio every 250 ms. Its Outrunning flag silences the sinks.
    /// </summary>
    private readonly AudioClockGate _audioClock = new();
    private readonly object _fitmentLock = new();
    /// <summary>
    /// Per-board plug corrections, read when a board is built at power-up. Changes wait for the
    /// next power-up.
    /// </summary>
    private readonly Dictionary<int, PlugFitmentOverride> _fitments = new();
    /// <summary>
    /// Republished at each power-up from what the boards actually measured.
    /// </summary>
    private volatile IReadOnlyList<CabinetBoardFitment> _boardFitments = [];
    private readonly List<WaveOutAudioSink> _audioSinks = [];
    /// <summary>
    /// Mixers outlive power-ups and are shared with the UI and the sound pump, so access is under
    /// _machineSoundsGate.
    /// </summary>
    private readonly Dictionary<int, MachineSoundMixer> _machineSounds = new();
    private readonly object _machineSoundsGate = new();
    /// <summary>
    /// The master comes first, then stations in cabinet order. Rebuilt at each power-up.
    /// </summary>
    private (int Board, CabinetAccounting Accounting)[] _boardAccounting = [];
    /// <summary>
    /// A single cabinet has one seat, the master. A linked cabinet has one seat per station and
    /// none for the master.
    /// </summary>
    private IReadOnlyList<AutoplaySeat> _seats = [];
    /// <summary>
    /// Boards listed here are skipped by autoplay. The set persists across power-ups and is guarded
    /// by _autoplayBoardsLock.
    /// </summary>
    private readonly HashSet<int> _autoplayOffBoards = [];
    private readonly object _autoplayBoardsLock = new();
    /// <summary>
    /// Empty so the first MasterReelsTurning call only seeds positions.
    /// </summary>
    private int[] _masterReelPositions = [];
    /// <summary>
    /// long.MinValue / 2 marks "never". Subtracting it from TickCount64 gives about 4.6e18 without
    /// overflowing, which is far beyond any tail or pace window.
    /// </summary>
    private long _masterReelMovedTicks = long.MinValue / 2;
    private long _slowSinceTicks = long.MinValue / 2;

    /// <summary>-1 until the machine has proved itself slow; a percentage after that.</summary>
    private volatile int _pacePercent = -1;

    /// <summary>
    /// Read each batch by TopFeatureRunning. It has effect only on linked cabinets.
    /// </summary>
    public bool PauseAutoplayDuringTopFeature { get; set; } = true;

    /// <summary>
    /// Read by PersistMachineState. When false, any saved machine state is deleted instead of
    /// written.
    /// </summary>
    public bool SaveGameStateOnFinish { get; set; } = true;

    /// <summary>
    /// Validates its inputs, resolves station batteries and seeds fitments from the profile. It
    /// then publishes a Starting snapshot so TryGetSnapshot has a value before the thread runs. The
    /// background thread does not keep the process alive.
    /// </summary>
    internal EmulatorHost(CabinetProfile profile, CabinetClaim claim)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _claim = claim ?? throw new ArgumentNullException(nameof(claim));
        _claimedStations = ResolveClaimedStations(profile, claim);
        SeedFitments(profile);
        _publishedSnapshot =
            EmptySnapshot(CabinetRunState.Starting, "Locating " + profile.Name + "...", null);
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "DALVIDEX machine",
        };
    }

    internal CabinetProfile Profile => _profile;

    internal IReadOnlyList<(CabinetStationProfile Profile, string BatteryPath)> ClaimedStations =>
        _claimedStations;

    /// <summary>
    /// When set, pacing is skipped and the machine runs as fast as the host allows.
    /// </summary>
    public bool Fast
    {
        get => _fast;
        set => _fast = value;
    }

    public bool Muted
    {
        get => _muted;
        set => _muted = value;
    }

    /// <summary>
    /// While paused, the loop still drains commands and publishes snapshots but does not step any
    /// board.
    /// </summary>
    public bool Paused
    {
        get => _paused;
        set => _paused = value;
    }

    /// <summary>
    /// Switches autoplay for the whole run. Switching it on starts a new activation and clears
    /// any previous <see cref="AutoplayStopNotice"/>.
    /// </summary>
    public bool Autoplay
    {
        get => _autoplay;
        set
        {
            // Only an off-to-on change starts a new activation and clears the old notice. Setting
            // true while already on changes nothing, and switching off keeps the notice.
            if (value && !_autoplay)
            {
                _autoplayActivationPending = true;
                _autoplayStopNotice = null;
            }

            _autoplay = value;
        }
    }

    /// <summary>Set when autoplay stopped on its own, with the reason and a tick stamp.</summary>
    public string? AutoplayStopNotice => _autoplayStopNotice;

    /// <summary>
    /// Sets the autoplay stop limits. Zero or negative limits mean disabled. Applied on the engine thread.
    /// </summary>
    public void ConfigureAutoplayOptions(int? stopAfterGames, long? stopAtDriftPence, bool collectBankOnlyAtZeroCredit)
    {
        // A nullable pattern matches only a value, so null stays null and zero or negative becomes
        // null.
        if (stopAfterGames is <= 0) stopAfterGames = null;
        if (stopAtDriftPence is <= 0L) stopAtDriftPence = null;
        lock (_autoplayOptionsLock)
        {
            _stopAutoplayAfterGames = stopAfterGames;
            _stopAutoplayAtDriftPence = stopAtDriftPence;
            _collectBankOnlyAtZeroCredit = collectBankOnlyAtZeroCredit;
        }

        // Driver properties are touched only on the engine thread. ApplyAutoplayOptions rereads
        // the fields under the lock, so several queued calls all apply the latest values.
        _commands.Enqueue(_ => ApplyAutoplayOptions());
    }

    /// <summary>Whether a board is currently autoplaying.</summary>
    public bool IsAutoplayOn(int board)
    {
        // A board counts as on unless it is in the off set. An unknown board number therefore
        // reports on.
        lock (_autoplayBoardsLock) return !_autoplayOffBoards.Contains(board);
    }

    /// <summary>Switches autoplay for one board.</summary>
    public void SetAutoplay(int board, bool on)
    {
        lock (_autoplayBoardsLock)
        {
            if (on) _autoplayOffBoards.Remove(board);
            else _autoplayOffBoards.Add(board);
        }
    }

    /// <summary>The boards with autoplay switched off.</summary>
    public IReadOnlyList<int> AutoplayOffBoards
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the engine
            // changes the set.
            lock (_autoplayBoardsLock) return [.. _autoplayOffBoards];
        }
    }

    /// <summary>Replaces the set of boards with autoplay switched off.</summary>
    public void RestoreAutoplayOffBoards(IEnumerable<int> boards)
    {
        ArgumentNullException.ThrowIfNull(boards);
        lock (_autoplayBoardsLock)
        {
            _autoplayOffBoards.Clear();
            foreach (int board in boards)
            {
                _autoplayOffBoards.Add(board);
            }
        }
    }

    /// <summary>Engine audio level 0-100. Zero is silence.</summary>
    public int Volume
    {
        get => _volume;
        // Clamped, then pushed to every sink on each batch of RunMachineLoop.
        set => _volume = Math.Clamp(value, 0, 100);
    }

    /// <summary>Whether machine sound plays, read by the sound pump each batch.</summary>
    public bool MachineSoundsEnabled
    {
        get => _machineSoundsEnabled;
        set => _machineSoundsEnabled = value;
    }

    /// <summary>Machine-sound level 0-100, pushed to every board's mechanism mixer.</summary>
    public int MachineSoundsVolume
    {
        get => _machineSoundsVolume;
        set
        {
            // Clamped, stored, then pushed to the mixers that exist. Mixers created later take the
            // stored level in MachineSounds.
            int level = Math.Clamp(value, 0, 100);
            _machineSoundsVolume = level;
            lock (_machineSoundsGate)
            {
                foreach (MachineSoundMixer mixer in _machineSounds.Values)
                {
                    mixer.Volume = level / 100.0f;
                }
            }
        }
    }

    /// <summary>True while audio is actually audible.</summary>
    internal bool AudioAudible => _audioAudible;

    /// <summary>The codec's sample rate, for the sound pump. Zero before audio opens.</summary>
    internal int AudioSampleRateHz => _audioSampleRateHz;

    /// <summary>The machine-sound mixer for a board, created on first use. One per board.</summary>
    internal MachineSoundMixer MachineSounds(int board)
    {
        // Created lazily under the gate at the stored level: a volume of 50 becomes 0.5f.
        lock (_machineSoundsGate)
        {
            if (!_machineSounds.TryGetValue(board, out MachineSoundMixer? mixer))
            {
                mixer = new MachineSoundMixer { Volume = _machineSoundsVolume / 100.0f };
                _machineSounds[board] = mixer;
            }

            return mixer;
        }
    }

    /// <summary>The path of the last RAM dump, or the failure message.</summary>
    public string? LastRamDumpPath => _lastRamDumpPath;

    /// <summary>The ROM this host loads on its next power-up.</summary>
    public string RomPath => _profile.RomPath;

    /// <summary>The CompactFlash root of the running profile.</summary>
    public string CompactFlashRoot => _profile.CompactFlashRoot;

    /// <summary>The SRAM file this host claims.</summary>
    internal string BatterySramPath => _claim.BatteryPath;

    /// <summary>Whether this host owns a disposable battery instead of the profile's claim.</summary>
    internal bool IsScratchSession => _claim.IsScratch;

    private string MachineStatePath => _claim.MachineStatePath;

    /// <summary>
    /// Keeps profile order and lets the claim map each station's configured battery path to the
    /// path this host actually uses.
    /// </summary>
    private static (CabinetStationProfile Profile, string BatteryPath)[] ResolveClaimedStations(
        CabinetProfile profile,
        CabinetClaim claim) =>
        profile.Stations
            .Select(station => (station, claim.BatteryPathFor(station.BatteryPath)))
            .ToArray();

    /// <summary>
    /// Switches to another profile and claim at the next power-up; the current run is persisted first.
    /// </summary>
    internal void RequestRebindScope(CabinetProfile profile, CabinetClaim claim)
    {
        // The pending fields are written before the restart flag. The volatile write of the flag
        // publishes them to the engine, which reads them only after seeing the flag.
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(claim);

        _pendingProfile = profile;
        _pendingClaim = claim;
        _restartRequest = (int)RestartKind.RebindScope;
    }

    /// <summary>
    /// Ends the run. PersistOnExit keeps the batteries and deletes the full state, so the next boot
    /// starts from battery.
    /// </summary>
    public void RequestReset() => _restartRequest = (int)RestartKind.PowerCycle;

    /// <summary>
    /// Ends the run. PersistOnExit deletes the state, every battery and the lifetime stats, so
    /// every board boots blank.
    /// </summary>
    public void RequestRamClear() => _restartRequest = (int)RestartKind.ClearRam;

    /// <summary>What the machine measured under each plug, refreshed at each power-up.</summary>
    internal IReadOnlyList<CabinetBoardFitment> BoardFitments => _boardFitments;

    /// <summary>
    /// Corrects one board's plug reading, effective on its next power-up. An empty override forgets
    /// the board's correction.
    /// </summary>
    internal void SetFitmentOverride(int board, PlugFitmentOverride? fitment)
    {
        // Null or empty forgets the correction. Either way it applies when BuildMaster or
        // BuildRunningCabinet next calls FitmentFor.
        lock (_fitmentLock)
        {
            if (fitment is null || fitment.IsEmpty)
            {
                _fitments.Remove(board);
            }
            else
            {
                _fitments[board] = fitment;
            }
        }
    }

    /// <summary>The fitment applied to a board on its next power-up, or null if none.</summary>
    private PlugFitmentOverride? FitmentFor(int board)
    {
        lock (_fitmentLock)
        {
            return _fitments.TryGetValue(board, out PlugFitmentOverride? fitment) ? fitment : null;
        }
    }

    /// <summary>
    /// Discards all runtime overrides and reloads the profile's own fitments. Called from the
    /// constructor and on rebind, so overrides survive a power cycle but not a rebind.
    /// </summary>
    private void SeedFitments(CabinetProfile profile)
    {
        lock (_fitmentLock)
        {
            _fitments.Clear();
            if (profile.HostFitment is { IsEmpty: false } host)
            {
                _fitments[profile.HostBoardNumber] = host;
            }

            foreach (CabinetStationProfile station in profile.Stations)
            {
                if (station.Fitment is { IsEmpty: false } fitment)
                {
                    _fitments[station.Board] = fitment;
                }
            }
        }
    }

    /// <summary>Clears the session counters for every board in the cabinet.</summary>
    public void ClearSessionStats() => _commands.Enqueue(_ => ClearAllSessionAccounting());

    /// <summary>
    /// Runs on the engine thread: directly from rewind and restore, or queued from
    /// ClearSessionStats.
    /// </summary>
    private void ClearAllSessionAccounting()
    {
        foreach ((int _, CabinetAccounting accounting) in _boardAccounting)
        {
            accounting.ClearSession();
        }

        ResetActivityTracking();
    }

    /// <summary>True when the cabinet has linked stations.</summary>
    internal bool IsLinkedCabinet => _profile.Stations.Count > 0;

    /// <summary>
    /// Captures the master's battery while the machine continues running. Restoring it must use
    /// <see cref="RequestRestoreBattery"/>.
    /// </summary>
    public void RequestBatterySnapshot(string path) => _commands.Enqueue(cabinet => RunSnapshotOperation(() =>
    {
        // Only the master's battery is captured.
        File.WriteAllBytes(path, cabinet.Master.Bus.ExportBatterySram());
    }, "Battery snapshot saved to " + path));

    /// <summary>
    /// Captures only the master.
    /// </summary>
    public void RequestSaveState(string path) => _commands.Enqueue(cabinet => RunSnapshotOperation(() =>
    {
        MachineState.SaveToFile(cabinet.Master, path);
    }, "Save state written to " + path));

    /// <summary>The retained game points, newest first.</summary>
    public IReadOnlyList<GameRewindFrame> RewindFrames
    {
        get
        {
            // Read under the lock because the engine captures frames concurrently.
            lock (_gameRewindLock)
            {
                return _gameRewind.FramesNewestFirst;
            }
        }
    }

    /// <summary>The result of the last rewind. Null until one has been attempted.</summary>
    public string? LastRewindResult => _lastRewindResult;

    /// <summary>
    /// Rewinds to a retained game point, applied on the engine thread between batches.
    /// </summary>
    public void RequestRewind(long frameId) => _commands.Enqueue(cabinet =>
    {
        // Any failure ends in a "Rewind failed" result; nothing here stops the engine.
        try
        {
            GameRewindFrame frame;
            lock (_gameRewindLock)
            {
                // Taking a frame that is no longer retained raises KeyNotFoundException, which is
                // reported as a failed rewind.
                frame = _gameRewind.Take(frameId)
                    ?? throw new KeyNotFoundException("that point has been released");
                // New points are numbered on from the point rewound to.
                _rewindBoundaryGameNumber = frame.GameNumber + 1;
            }

            // After the master is restored, the buffered audio and the session counters are
            // discarded. Credit is formatted in pounds, so 1250 pence shows "£12.50".
            Checkpoint checkpoint = Checkpoint.Load(frame.Payload.AsSpan());
            checkpoint.Restore(cabinet.Master);
            cabinet.Master.Bus.AudioCodec.DiscardBuffered();
            ClearAllSessionAccounting();
            _lastRewindResult =
                $"Rewound to game {frame.GameNumber}: £{frame.CreditPence / 100.0:0.00} on the meter|{Environment.TickCount64}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            KeyNotFoundException or StateFormatException)
        {
            _lastRewindResult = "Rewind failed: " + e.Message + $"|{Environment.TickCount64}";
        }
    });

    public void RequestRestoreState(string path) => _commands.Enqueue(cabinet => RunSnapshotOperation(() =>
    {
        // Refused on a linked cabinet, since the file holds one board's state. The exception is
        // reported through RunSnapshotOperation.
        if (cabinet.Stations.Count > 0)
        {
            throw new StateFormatException("A linked cabinet cannot restore a single-board save state.");
        }

        using (FileStream stream = File.OpenRead(path))
        {
            MachineState.Restore(cabinet.Master, stream);
            // Any pending audio block straddles the seam; drop it before the restored program resumes.
            cabinet.Master.Bus.AudioCodec.DiscardBuffered();
            ClearAllSessionAccounting();
            // Retained points belong to the abandoned timeline, so they are dropped. The boundary
            // count restarts, and the next finished game is skipped again before capture resumes.
            lock (_gameRewindLock)
            {
                _gameRewind.Clear();
                _rewindBoundaryGameNumber = 0;
            }

            // A running autoplay starts a new activation, so its game limit counts from the
            // restored machine.
            if (_autoplay)
            {
                _autoplayActivationPending = true;
            }
        }
    }, "Machine restored from " + Path.GetFileName(path)));

    /// <summary>
    /// Not queued: it needs a power cycle. PersistOnExit copies the file over the battery path, and
    /// the next power-up loads it.
    /// </summary>
    public void RequestRestoreBattery(string path)
    {
        // A file the battery loader would refuse is refused before anything is copied or cycled.
        try
        {
            new PlutoBus().LoadBatterySram(File.ReadAllBytes(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _lastSnapshotResult = $"Battery restore failed: {e.Message}|{Environment.TickCount64}";
            return;
        }

        _pendingBatteryRestore = path;
        _restartRequest = (int)RestartKind.RestoreBattery;
    }

    public string? LastSnapshotResult => _lastSnapshotResult;

    /// <summary>
    /// Catches only the listed exceptions. Anything else escapes DrainCommands and ends the engine
    /// through Run's catch.
    /// </summary>
    private void RunSnapshotOperation(Action operation, string success)
    {
        try
        {
            operation();
            _lastSnapshotResult = $"{success}|{Environment.TickCount64}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            StateFormatException or ArgumentException)
        {
            _lastSnapshotResult = $"Snapshot failed: {e.Message}|{Environment.TickCount64}";
        }
    }

    public void RequestRamDump() => _commands.Enqueue(cabinet =>
    {
        try
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Dumps go to the data directory, named by local time to the second; stations add a
            // -b{board} suffix.
            string path = Path.Combine(DalvidexStorage.DataDirectory, "ram-" + stamp + ".bin");
            File.WriteAllBytes(path, cabinet.Master.Bus.ExportBatterySram());
            // Each linked station keeps its own battery, so each one is dumped alongside the master.
            foreach ((int board, Machine machine) in cabinet.Stations)
            {
                File.WriteAllBytes(
                    Path.Combine(DalvidexStorage.DataDirectory, $"ram-{stamp}-b{board}.bin"),
                    machine.Bus.ExportBatterySram());
            }
            // Only the master's path is reported.
            _lastRamDumpPath = path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _lastRamDumpPath = "RAM dump failed: " + e.Message;
        }
    });

    /// <summary>
    /// Starts the machine thread if it has not started yet.
    /// </summary>
    public void Start()
    {
        // One-shot: a second Start throws, and a disposed host refuses. The sound pump is created
        // only after the engine thread exists.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            throw new InvalidOperationException("The DALVIDEX engine host has already started.");
        }

        _started = true;
        _thread.Start();
        _soundPump = new MachineSoundPump(this);
    }

    /// <summary>
    /// Returns the most recently published complete snapshot.
    /// </summary>
    public bool TryGetSnapshot(out CabinetSnapshot snapshot)
    {
        // Pairs with the engine's Volatile.Write. Since the constructor publishes a snapshot, this
        // returns true from construction onwards.
        snapshot = Volatile.Read(ref _publishedSnapshot);
        return snapshot is not null;
    }

    /// <summary>
    /// Sets a named cabinet input, optionally after a delay in milliseconds. Board selects the
    /// machine: MasterBoard (0) the master, a positive value that station, AllBoards (-1) every board.
    /// </summary>
    public void SetInputState(string name, bool down, int delayMs = 0, int board = MasterBoard)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(delayMs);
        CabinetInputDefinition definition = CabinetInputCatalog.Get(name);
        // Delays are turned into each board's own cycle count, for example 250 ms × 40,000 =
        // 10,000,000 cycles. The checked add throws on overflow, on the engine thread.
        long delayCycles = delayMs * (ClockHz / 1000L);
        _commands.Enqueue(cabinet =>
        {
            foreach (Machine machine in Addressed(cabinet, board))
            {
                machine.ScheduleInput(new ScheduledInputEvent(
                    checked(machine.Cpu.Cycles + delayCycles),
                    definition.Name,
                    down));
            }
        });
    }

    /// <summary>
    /// AllBoards yields the master, then every station. Any other number yields the matching board,
    /// or nothing when no board matches.
    /// </summary>
    private static IEnumerable<Machine> Addressed(RunningCabinet cabinet, int board)
    {
        if (board == AllBoards)
        {
            yield return cabinet.Master;
            foreach ((int _, Machine station) in cabinet.Stations) yield return station;
        }
        else if (cabinet.TryForBoard(board, out Machine station)) yield return station;
    }

    public void PulseInput(string name, int durationMs = DefaultInputPulseMs, int board = MasterBoard)
    {
        // Schedules a press at the board's current cycle and a release durationMs later. The
        // default 120 ms is 4,800,000 cycles.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(durationMs);
        CabinetInputDefinition definition = CabinetInputCatalog.Get(name);
        _commands.Enqueue(cabinet =>
        {
            foreach (Machine machine in Addressed(cabinet, board))
            {
                long now = machine.Cpu.Cycles;
                machine.ScheduleInput(new ScheduledInputEvent(now, definition.Name, true));
                machine.ScheduleInput(new ScheduledInputEvent(
                    checked(now + durationMs * (ClockHz / 1000L)),
                    definition.Name,
                    false));
            }
        });
    }

    /// <summary>
    /// Injects the given coin credit code through the modelled coin acceptor of one board.
    /// </summary>
    public void InjectCoin(byte creditCode, int board = MasterBoard)
    {
        _commands.Enqueue(cabinet =>
        {
            // A board that is not in the cabinet is ignored.
            if (cabinet.TryForBoard(board, out Machine machine))
            {
                machine.Bus.Mbar.CoinAcceptor.InjectCoin(creditCode, 1);
            }
        });
    }

    /// <summary>
    /// Injects coins worth the given amount through the modelled coin acceptor of one board.
    /// </summary>
    public void InjectCoinWorth(int pence, int board = MasterBoard)
    {
        _commands.Enqueue(cabinet =>
        {
            if (cabinet.TryForBoard(board, out Machine machine))
            {
                machine.Bus.Mbar.CoinAcceptor.InjectCoinWorth(pence, 1);
            }
        });
    }

    /// <summary>
    /// The sound pump stops first. Then the engine is cancelled and joined for at most 10 s, logs
    /// are closed, and the claim is released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _soundPump?.Dispose();
        _soundPump = null;

        _stop.Cancel();
        if (_started && _thread.IsAlive)
        {
            _thread.Join(TimeSpan.FromSeconds(10));
        }

        CloseActivitySession();

        _claim.Dispose();

        _stop.Dispose();
        _disposed = true;
    }

    private void Run()
    {
        // 1 ms timer resolution for the whole engine life, released in finally.
        // The multimedia timer is a Windows API; elsewhere the scheduler's own resolution stands.
        if (OperatingSystem.IsWindows())
        {
            timeBeginPeriod(1);
        }

        try
        {
            // The image is read once for the whole program life, not once per power-up.
            S19Image image = S19Image.Load(_profile.RomPath);

            while (!_stop.IsCancellationRequested)
            {
                // Cleared before each power-up, so the request that ended the last one does not
                // end the next at once.
                _restartRequest = 0;
                RunOnePowerUp(image, _profile.CompactFlashRoot);
                // RunMachineLoop returns only on a restart request or cancellation, so zero here
                // means the host is stopping.
                if (_restartRequest == 0)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Any escaping exception is logged and recorded as a crash. An Error snapshot is
            // published, and the thread then ends with no further power-ups.
            LogManager.Write(LogChannel.Errors, $"engine exception: {ex}");
            CrashLog.AppendUnhandled("EmulatorHost", ex, null, false, null);
            Volatile.Write(ref _publishedSnapshot,
                EmptySnapshot(CabinetRunState.Error, "Engine stopped", ex.Message));
        }
        finally
        {
            // A repeat of the per-power-up close; by now the sink list is usually already empty.
            CloseAudio();
            if (OperatingSystem.IsWindows())
            {
                timeEndPeriod(1);
            }
        }
    }

    private void RunOnePowerUp(S19Image image, string compactFlashRoot)
    {
        bool linked = _profile.Stations.Count > 0;
        CommunityFitment community = CommunityFitment.For(image, linked);
        CabinetSerialWiring wiring = community.Wiring;

        // A local factory, because TryResumeMachine builds a second machine when a full-state
        // resume fails, and the boot continues on that one.
        Machine BuildMaster()
        {
            PlugFitmentOverride? fitment = FitmentFor(_profile.HostBoardNumber);
            var master = new Machine(
                image,
                compactFlashRoot,
                FatFileSystemType.Fat16,
                true,
                false,
                null,
                PlugFitmentResolver.Plugs(fitment, CabinetPlugs.RecordedForProgram(image.Sha256)),
                wiring.Uart1,
                PlugFitmentResolver.Dils(fitment),
                wiring.Uart2,
                null,
                CabinetStrapOverride.None,
                _profile.HostBoardSeat);
            // A master given a seat also reports the matching terminal nibble.
            if (_profile.HostBoardSeat is int seat)
            {
                master.Bus.Fpga.TerminalIdPlugNibble = PlutoFpga.PlugNibbleForTerminal(seat);
            }

            return master;
        }

        Machine machine = BuildMaster();
        _commissioning = null;
        _slowSinceTicks = long.MinValue / 2;
        // Restore order: a single cabinet tries full state first, then battery. A linked master
        // without a seat may be prepared instead. Anything still unrestored gets a commissioning
        // driver to set the clock.
        bool restored = !linked && TryResumeMachine(machine, BuildMaster, out machine);
        if (!restored && !TryRestoreBatterySram(machine))
        {
            bool prepared = linked && !_profile.HostBoardSeat.HasValue &&
                LinkedMasterPreparation.PrepareForPowerCycle(machine, _profile.DoorRestsClosedCircuit);
            if (!prepared)
            {
                _commissioning = new CommissioningDriver();
            }
        }

        // Schedules a closed service door at the current cycle, so the machine sees it from its
        // first step.
        if (_profile.DoorRestsClosedCircuit)
        {
            machine.ScheduleDoorState(machine.Cpu.Cycles, "serv-door", DoorState.Shut);
        }

        // The community bank is attached only to a single cabinet.
        CommunityBank? bank = linked ? null : community.Attach(machine);
        RunningCabinet cabinet = BuildRunningCabinet(machine, bank);
        _boardFitments = DescribeBoardFitments(cabinet);
        // Seats must exist before ApplyAutoplayOptions, _accountedMachine and _accounting, which all
        // read _seats.
        _seats = BuildAutoplaySeats(cabinet);
        ApplyAutoplayOptions();
        // Rewind points never cross a power-up.
        lock (_gameRewindLock)
        {
            _gameRewind.Clear();
            _rewindBoundaryGameNumber = 0;
        }

        // A power cycle begins a fresh autoplay activation.
        _autoplayActivationPending = _autoplay;
        _accountedMachine = _seats[0].Machine;

        _boardAccounting = BuildBoardAccounting(cabinet);
        // Seat 0's board: the master alone, or the first station on a linked cabinet.
        _accounting = AccountingForBoard(_seats[0].Board);
        ResetActivityTracking();
        ResetChannelLogging(cabinet);
        OpenActivitySession();
        OpenAudio(cabinet);
        try
        {
            RunMachine(cabinet);
        }
        finally
        {
            CloseAudio();
            PersistOnExit(cabinet);
        }
    }

    /// <summary>
    /// Master first, then stations, each with its measured plugs and DILs and any pending override.
    /// </summary>
    private IReadOnlyList<CabinetBoardFitment> DescribeBoardFitments(RunningCabinet cabinet)
    {
        List<CabinetBoardFitment> fitments =
        [
            new(
                _profile.HostBoardNumber,
                cabinet.Master.ImageSha256,
                cabinet.Master.Plugs,
                cabinet.Master.Dils,
                FitmentFor(_profile.HostBoardNumber)),
        ];
        foreach ((int board, Machine machine) in cabinet.Stations)
        {
            fitments.Add(new CabinetBoardFitment(
                board,
                machine.ImageSha256,
                machine.Plugs,
                machine.Dils,
                FitmentFor(board)));
        }

        return fitments;
    }

    /// <summary>
    /// The master is autoplayed only when it stands alone.
    /// </summary>
    private static IReadOnlyList<AutoplaySeat> BuildAutoplaySeats(RunningCabinet cabinet)
    {
        if (cabinet.Stations.Count == 0)
        {
            return [new AutoplaySeat(MasterBoard, cabinet.Master)];
        }

        return cabinet.Stations
            .Select(station => new AutoplaySeat(station.Board, station.Machine))
            .ToArray();
    }

    /// <summary>
    /// Copies the options under the lock, then applies them to every seat outside it.
    /// </summary>
    private void ApplyAutoplayOptions()
    {
        int? afterGames;
        long? atDrift;
        bool collectOnlyAtZero;
        lock (_autoplayOptionsLock)
        {
            afterGames = _stopAutoplayAfterGames;
            atDrift = _stopAutoplayAtDriftPence;
            collectOnlyAtZero = _collectBankOnlyAtZeroCredit;
        }

        foreach (AutoplaySeat seat in _seats)
        {
            seat.Driver.StopAfterGames = afterGames;
            seat.Driver.StopWhenDriftExceedsPence = atDrift;
            seat.Driver.CollectBankOnlyAtZeroCredit = collectOnlyAtZero;
        }
    }

    /// <summary>
    /// Retains a rewind point when a game finishes. The first boundary is skipped, so a rewind
    /// always goes back to a game that has been played.
    /// </summary>
    private void CaptureRewindBoundary(Machine machine, CabinetAccountingSnapshot accounting)
    {
        // Counts finished games since the last clear and skips the first. The second capture is
        // labelled game 1, the third game 2, and so on.
        _rewindBoundaryGameNumber++;
        if (_rewindBoundaryGameNumber == 1)
        {
            return;
        }

        lock (_gameRewindLock)
        {
            _gameRewind.Capture(
                machine,
                _rewindBoundaryGameNumber - 1,
                DateTimeOffset.Now,
                accounting.CreditPence,
                accounting.BankPence);
        }
    }

    /// <summary>
    /// Sums games and drift over the master alone for a single cabinet, or over the stations for a
    /// linked one. The drift is measurable only when every counted board has a positive target.
    /// </summary>
    private (int GamesOnBoards, long? Drift) CaptureAutoplayProgress(RunningCabinet cabinet)
    {
        // A single cabinet counts only the master. A linked cabinet counts only stations, leaving
        // the master's own games out.
        IEnumerable<(int Board, CabinetAccounting Accounting)> clocks;
        if (cabinet.Stations.Count == 0)
        {
            clocks = _boardAccounting.Where(entry => entry.Board == MasterBoard);
        }
        else
        {
            clocks = _boardAccounting.Where(entry => entry.Board != MasterBoard);
        }

        int games = 0;
        long stakes = 0;
        bool measurable = true;
        foreach ((int _, CabinetAccounting accounting) in clocks)
        {
            CabinetAccountingSnapshot snapshot = accounting.Capture();
            games += snapshot.GamesPlayed;
            // Games are still summed when a board lacks a positive target, but drift becomes null
            // for the whole cabinet. For example, one station at 92% and one with no target give a
            // game total and no drift.
            if (snapshot.TargetPercent is not int percent || percent <= 0)
            {
                measurable = false;
                continue;
            }

            stakes += CabinetAccountingSnapshot.CalculateDriftPence(
                percent,
                snapshot.StakedPence,
                snapshot.WinningsPence);
        }

        return (games, measurable ? stakes : null);
    }

    /// <summary>
    /// Clears both autoplay flags so no seat ticks again this batch. The notice uses the same
    /// message|tick form as the other results.
    /// </summary>
    private void StopAutoplay(AutoplayStopReason reason, int cabinetGames, long? driftPence)
    {
        _autoplay = false;
        _autoplayActivationPending = false;

        // Negative drift, meaning the machine is ahead of target, is shown as £0.00.
        string message = reason switch
        {
            AutoplayStopReason.ReachedGameLimit =>
                $"Autoplay stopped after {cabinetGames} cabinet games this activation.",
            AutoplayStopReason.DriftExceeded =>
                $"Autoplay stopped because LIVE drift reached " +
                $"£{Math.Max(0L, driftPence ?? 0L) / 100.0:F2} behind target.",
            AutoplayStopReason.Stuck =>
                "Autoplay stopped because the machine looks stuck: no game completed for 60 seconds " +
                "while it was pressing buttons.",
            _ => throw new ArgumentOutOfRangeException(nameof(reason))
        };

        _autoplayStopNotice = $"{message}|{Environment.TickCount64}";
    }

    /// <summary>
    /// One accounting object per board, master first. The capacity covers every station plus the
    /// master.
    /// </summary>
    private static (int Board, CabinetAccounting Accounting)[] BuildBoardAccounting(RunningCabinet cabinet)
    {
        List<(int Board, CabinetAccounting Accounting)> entries = new(cabinet.Stations.Count + 1)
        {
            (MasterBoard, new CabinetAccounting(cabinet.Master)),
        };

        foreach ((int board, Machine machine) in cabinet.Stations)
        {
            entries.Add((board, new CabinetAccounting(machine)));
        }

        return [.. entries];
    }

    /// <summary>
    /// Linear search; returns null for a board number the cabinet does not have.
    /// </summary>
    private CabinetAccounting? AccountingForBoard(int board)
    {
        foreach ((int candidate, CabinetAccounting accounting) in _boardAccounting)
        {
            if (candidate == board)
            {
                return accounting;
            }
        }

        return null;
    }

    /// <summary>
    /// True while the master's top feature runs, or ran within the tail, on a linked cabinet.
    /// </summary>
    private bool TopFeatureRunning(RunningCabinet cabinet)
    {
        // Returns false whenever the pause is disabled, so the tail is not refreshed then.
        if (!PauseAutoplayDuringTopFeature || cabinet.Stations.Count == 0)
        {
            // A single cabinet has no stations to wait out.
            return false;
        }

        // A known feature pointer in the catalogue is read directly, and any nonzero value means
        // the feature is running. Otherwise master reel motion stands in for it.
        bool active = CabinetFeatureCatalog.MasterFeaturePointer(cabinet.Master.ImageSha256) is uint pointer
            ? cabinet.Master.Bus.ReadLong(pointer) != 0
            : MasterReelsTurning(cabinet);
        if (active)
        {
            _masterReelMovedTicks = Environment.TickCount64;
        }

        // Stays true for 4 s after the last activity. Motion at 10,000 ms still holds autoplay at
        // 13,500 ms but releases it at 14,000 ms.
        return Environment.TickCount64 - _masterReelMovedTicks < TopFeatureTail.TotalMilliseconds;
    }

    /// <summary>
    /// Watches the master's reels for motion. The first reading only seeds the comparison.
    /// </summary>
    private bool MasterReelsTurning(RunningCabinet cabinet)
    {
        IReadOnlyList<ReelMechanism> reels = cabinet.Master.Bus.Fpga.Reels;
        // On the first call, or if the reel count changes, positions are only recorded and no
        // motion is reported.
        if (_masterReelPositions.Length != reels.Count)
        {
            _masterReelPositions = new int[reels.Count];
            for (int index = 0; index < reels.Count; index++)
            {
                _masterReelPositions[index] = reels[index].Position;
            }

            return false;
        }

        bool moved = false;
        bool allHomed = true;
        for (int index = 0; index < reels.Count; index++)
        {
            ReelMechanism reel = reels[index];
            allHomed &= reel.HomingComplete;
            if (reel.Position != _masterReelPositions[index])
            {
                _masterReelPositions[index] = reel.Position;
                moved = true;
            }
        }

        // While any reel is still homing, the motion stamp is pushed back to "never". Homing
        // motion therefore never holds autoplay, and any earlier tail ends at once.
        if (!allHomed)
        {
            _masterReelMovedTicks = long.MinValue / 2;
            return false;
        }

        return moved;
    }

    /// <summary>
    /// Builds the cabinet: the master plus one machine per claimed station, each with its own ROM
    /// image, CompactFlash root and battery.
    /// </summary>
    private RunningCabinet BuildRunningCabinet(Machine master, CommunityBank? bank)
    {
        // A single cabinet carries the community bank. A linked one has none.
        if (_profile.Stations.Count == 0)
        {
            return new RunningCabinet(master, [], bank);
        }

        // ROM images are cached by path, ignoring case, so stations that share a ROM load it once
        // per power-up.
        var images = new Dictionary<string, S19Image>(StringComparer.OrdinalIgnoreCase);
        var stations = new List<(int Board, Machine Machine)>();
        // Per-station drivers, schedules and seats are rebuilt from scratch at each power-up.
        _stationCommissioning.Clear();
        _stationConfigurators.Clear();
        _stationSeats.Clear();
        foreach ((CabinetStationProfile station, string batteryPath) in _claimedStations)
        {
            if (!images.TryGetValue(station.RomPath, out S19Image? image))
            {
                image = S19Image.Load(station.RomPath);
                images[station.RomPath] = image;
            }

            CommunityFitment community = CommunityFitment.For(image, ProgramRole.Station);
            CabinetSerialWiring wiring = community.Wiring;
            PlugFitmentOverride? fitment = FitmentFor(station.Board);
            var machine = new Machine(
                image,
                station.CompactFlashRoot,
                FatFileSystemType.Fat16,
                true,
                false,
                null,
                PlugFitmentResolver.Plugs(fitment, station.Plugs),
                wiring.Uart1,
                PlugFitmentResolver.Dils(fitment),
                wiring.Uart2,
                null,
                CabinetStrapOverride.None,
                PlutoFpga.TerminalForPlugNibble(station.TerminalIdPlugNibble));
            // The nibble is set on the FPGA as well as passed as the terminal when the machine is
            // built.
            machine.Bus.Fpga.TerminalIdPlugNibble = station.TerminalIdPlugNibble;
            if (community.CarriesCommunityCode)
            {
                // A link seat is worked out only for programs carrying community code. RunMachine
                // skips stations without one.
                _stationSeats[station.Board] = CommunityFitment.SeatOnALink(
                    community.Mined,
                    machine.Dils.ToBits(),
                    PlutoFpga.TerminalForPlugNibble(station.TerminalIdPlugNibble));
            }

            // A station without a readable battery commissions itself like a fresh master.
            if (!TryRestoreStationBattery(machine, batteryPath))
            {
                _stationCommissioning[station.Board] = new CommissioningDriver();
            }

            _stationConfigurators[station.Board] = new WallConfiguratorSchedule();
            stations.Add((station.Board, machine));
        }

        return new RunningCabinet(master, stations, null);
    }

    /// <summary>
    /// A missing file, a read failure, or an image LoadBatterySram rejects with ArgumentException
    /// all return false.
    /// </summary>
    private static bool TryRestoreStationBattery(Machine machine, string batteryPath)
    {
        try
        {
            if (File.Exists(batteryPath))
            {
                machine.Bus.LoadBatterySram(File.ReadAllBytes(batteryPath));
                return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        return false;
    }

    private void PersistOnExit(RunningCabinet cabinet)
    {
        Machine master = cabinet.Master;
        // The restart kind chosen before the loop ended decides what survives to the next boot.
        switch ((RestartKind)_restartRequest)
        {
            case RestartKind.None:
                // Normal stop: full state where allowed, then every battery.
                PersistMachineState(cabinet);
                PersistBatterySram(master);
                PersistStationBatteries(cabinet);
                break;
            case RestartKind.PowerCycle:
                // The saved state is deleted so the next boot starts from battery alone.
                TryDelete(MachineStatePath);
                PersistBatterySram(master);
                PersistStationBatteries(cabinet);
                break;
            case RestartKind.ClearRam:
                TryDelete(MachineStatePath);
                TryDelete(BatterySramPath);
                foreach ((CabinetStationProfile _, string batteryPath) in _claimedStations)
                {
                    TryDelete(batteryPath);
                }

                // Lifetime stats are deleted for each battery path as well.
                CabinetLifetimeStatsStore.Delete(BatterySramPath);
                foreach ((CabinetStationProfile _, string batteryPath) in _claimedStations)
                {
                    CabinetLifetimeStatsStore.Delete(batteryPath);
                }

                break;
            case RestartKind.RestoreBattery:
                // The master's battery is not saved; RestorePendingBattery overwrites it with the
                // chosen file. Stations keep their own batteries.
                TryDelete(MachineStatePath);
                RestorePendingBattery();
                PersistStationBatteries(cabinet);
                break;
            case RestartKind.RebindScope:
                // Everything is saved under the old claim's paths before the switch.
                PersistMachineState(cabinet);
                PersistBatterySram(master);
                PersistStationBatteries(cabinet);
                if (_pendingProfile is { } profile)
                {
                    _profile = profile;
                    _pendingProfile = null;
                }

                if (_pendingClaim is { } claim)
                {
                    _pendingClaim = null;
                    // The old claim is disposed only when a different object replaces it.
                    if (!ReferenceEquals(claim, _claim))
                    {
                        // Published before the new battery shows, so no snapshot of the old
                        // session is read once it does.
                        Volatile.Write(ref _publishedSnapshot, EmptySnapshot(CabinetRunState.Booting, "Powering the board back up"));
                        _claim.Dispose();
                        _claim = claim;
                    }
                }

                // Station batteries and fitments are re-derived for the new profile before the
                // next power-up reads them.
                _claimedStations = ResolveClaimedStations(_profile, _claim);
                SeedFitments(_profile);
                break;
        }
    }

    private void PersistStationBatteries(RunningCabinet cabinet)
    {
        foreach ((CabinetStationProfile station, string batteryPath) in _claimedStations)
        {
            // Batteries are matched to running machines by board number. A write failure skips
            // that station only.
            foreach ((int board, Machine machine) in cabinet.Stations)
            {
                if (board != station.Board)
                {
                    continue;
                }

                try
                {
                    EnsureParentDirectory(batteryPath);
                    File.WriteAllBytes(batteryPath, machine.Bus.ExportBatterySram());
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private void RestorePendingBattery()
    {
        string? source = _pendingBatteryRestore;
        // Consumed once; a second restart of this kind with no new path copies nothing.
        _pendingBatteryRestore = null;
        if (source is null)
        {
            return;
        }

        try
        {
            EnsureParentDirectory(BatterySramPath);
            File.Copy(source, BatterySramPath, true);
            _lastSnapshotResult = $"Board power-cycled onto {Path.GetFileName(source)}|{Environment.TickCount64}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _lastSnapshotResult = $"Battery restore failed: {e.Message}|{Environment.TickCount64}";
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void EnsureParentDirectory(string path)
    {
        // A bare file name has no directory part, and nothing is created.
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private void OpenAudio(RunningCabinet cabinet)
    {
        // The sound pump reads the master codec's rate.
        _audioSampleRateHz = cabinet.Master.Bus.AudioCodec.SampleRateHz;
        OpenSink(cabinet.Master.Bus.AudioCodec, MachineSounds(MasterBoard), "audio.log");

        // One sink per board, each with its own log file, for example audio-b3.log.
        foreach ((int board, Machine machine) in cabinet.Stations)
        {
            OpenSink(
                machine.Bus.AudioCodec,
                MachineSounds(board),
                $"audio-b{board}.log");
        }
    }

    private void OpenSink(PlutoAudioCodec codec, MachineSoundMixer mechanical, string logName)
    {
        try
        {
            // Sinks start disabled at the current volume. RunMachineLoop enables them each batch
            // only while audio should be heard.
            _audioSinks.Add(new WaveOutAudioSink(
                                codec,
                                mechanical,
                                Path.Combine(DalvidexStorage.LogsDirectory, logName)) { Enabled = false, Volume = _volume });
        }
        catch (Exception e) when (e is InvalidOperationException or DllNotFoundException
                                       or IOException or UnauthorizedAccessException)
        {
            // No output device (or one that cannot be opened): audio is simply silent and the machine keeps running.
        }
    }

    /// <summary>
    /// Marks audio inaudible, stops every mixer's sounds, then releases and forgets all sinks.
    /// </summary>
    private void CloseAudio()
    {
        _audioAudible = false;
        lock (_machineSoundsGate)
        {
            foreach (MachineSoundMixer mixer in _machineSounds.Values)
            {
                mixer.StopAll();
            }
        }

        foreach (WaveOutAudioSink sink in _audioSinks)
        {
            sink.Dispose();
        }

        _audioSinks.Clear();
    }

    private bool TryResumeMachine(Machine machine, Func<Machine> rebuild, out Machine result)
    {
        if (MachineState.TryRestoreFromFile(machine, MachineStatePath))
        {
            // A pending audio block straddles the seam of this restore; drop it.
            machine.Bus.AudioCodec.DiscardBuffered();
            result = machine;
            return true;
        }

        // On failure a new machine is built, and result holds that one.
        result = rebuild();
        return false;
    }

    private void PersistMachineState(RunningCabinet cabinet)
    {
        try
        {
            // With saving turned off, any earlier file is deleted so it cannot resume on a later
            // launch.
            if (!SaveGameStateOnFinish)
            {
                TryDelete(MachineStatePath);
                return;
            }

            // Full-state resume covers a single board only; linked cabinets keep their batteries.
            if (cabinet.Stations.Count > 0 || RequiresCommissioning(cabinet.Master))
            {
                return;
            }

            EnsureParentDirectory(MachineStatePath);
            MachineState.SaveToFile(cabinet.Master, MachineStatePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A cabinet that cannot be resumed simply boots fresh.
        }
    }

    private bool TryRestoreBatterySram(Machine machine)
    {
        try
        {
            if (!File.Exists(BatterySramPath))
            {
                return false;
            }

            byte[] contents = File.ReadAllBytes(BatterySramPath);
            // Under AutoCommission, an uncommissioned image is refused, which makes RunOnePowerUp
            // commission the board.
            if (_profile.AutoCommission && !IsCommissioned(contents))
            {
                return false;
            }

            machine.Bus.LoadBatterySram(contents);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private void PersistBatterySram(Machine machine)
    {
        try
        {
            byte[] contents = machine.Bus.ExportBatterySram();
            // Under AutoCommission, an uncommissioned image is not written, and the last
            // commissioned file stays on disk.
            if (_profile.AutoCommission && !IsCommissioned(contents))
            {
                return;
            }

            EnsureParentDirectory(BatterySramPath);
            File.WriteAllBytes(BatterySramPath, contents);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save loses nothing already on disk, and the next launch still boots.
        }
    }

    /// <summary>
    /// Commissioned means the byte at offset 0xB1 is nonzero. An image too short to hold it counts
    /// as not commissioned.
    /// </summary>
    private static bool IsCommissioned(ReadOnlySpan<byte> image)
    {
        uint flag = 0xB1;
        return flag < image.Length && image[(int)flag] != 0;
    }

    /// <summary>
    /// Reads the live bus instead of a file image. Without AutoCommission this is always false.
    /// </summary>
    private bool RequiresCommissioning(Machine machine) =>
        _profile.AutoCommission &&
        machine.Bus.ReadByte(0x1000_00B1) == 0;

    private void RunMachine(RunningCabinet cabinet)
    {
        // Throttle and rate each keep a cycle baseline plus a stopwatch. RunMachineLoop receives
        // them by ref so its resets are seen here.
        Machine machine = cabinet.Master;
        bool bootComplete = false;
        Stopwatch throttleWall = Stopwatch.StartNew();
        long throttleBaseCycles = machine.Cpu.Cycles;
        Stopwatch rateWall = Stopwatch.StartNew();
        long rateBaseCycles = machine.Cpu.Cycles;
        double measuredMhz = 0;
        Stopwatch publishWall = Stopwatch.StartNew();
        bool lastUncapped = true;
        long reelFailureLoopBaseline = 0;
        LinkedCabinet? link = null;
        LinkedCabinetRunner? runner = null;

        // The stand-in starts empty every power-up.
        _standIn = null;
        // The link holds the master first, then stations in cabinet order.
        if (cabinet.Stations.Count > 0)
        {
            link = new LinkedCabinet();
            link.Add(machine);
            foreach ((int _, Machine station) in cabinet.Stations)
            {
                link.Add(station);
            }

            List<int> seats = cabinet.Stations
                .Where(station => _stationSeats.ContainsKey(station.Board))
                .Select(station => _stationSeats[station.Board])
                .ToList();
            if (_profile.HostBoardSeat is int hostSeat)
            {
                seats.Insert(0, hostSeat);
                _standIn = link.SeatOurOwnMaster(seats);
            }
            else
            {
                _standIn = link.WatchForAMuteMaster(machine, seats);
            }

            // One thread owns every board of the cabinet and steps them in lockstep.
            runner = new LinkedCabinetRunner(link);
        }

        try
        {
            RunMachineLoop(
                cabinet,
                runner,
                ref bootComplete,
                throttleWall,
                ref throttleBaseCycles,
                rateWall,
                ref rateBaseCycles,
                ref measuredMhz,
                publishWall,
                ref lastUncapped,
                ref reelFailureLoopBaseline);
        }
        finally
        {
            // The runner is disposed even when the loop throws.
            runner?.Dispose();
        }

        // A restart publishes a Booting snapshot; a plain stop publishes Stopped with the last
        // boot result.
        bool restarting = _restartRequest != (int)RestartKind.None;
        Volatile.Write(ref _publishedSnapshot, BuildSnapshot(
            cabinet,
            restarting ? false : bootComplete,
            0,
            restarting ? CabinetRunState.Booting : CabinetRunState.Stopped,
            restarting ? "Powering the board back up" : "Stopped",
            reelFailureLoopBaseline));
    }

    /// <summary>
    /// Advances the cabinet in batches, paced to the wall clock once boot completes, until the host
    /// stops or a restart is requested.
    /// </summary>
    private void RunMachineLoop(
        RunningCabinet cabinet,
        LinkedCabinetRunner? runner,
        ref bool bootComplete,
        Stopwatch throttleWall,
        ref long throttleBaseCycles,
        Stopwatch rateWall,
        ref long rateBaseCycles,
        ref double measuredMhz,
        Stopwatch publishWall,
        ref bool lastUncapped,
        ref long reelFailureLoopBaseline)
    {
        Machine machine = cabinet.Master;
        int activationStartGames = 0;
        // Publishes once before the first batch, so the UI sees the new power-up at once.
        PublishSnapshot(cabinet, bootComplete, measuredMhz, reelFailureLoopBaseline);
        // Exits on cancellation or any restart request, checked once per batch.
        while (!_stop.IsCancellationRequested && _restartRequest == 0)
        {
            // Commands run here, on the engine thread, between batches.
            DrainCommands(cabinet);
            // Audio is heard only after boot, while unpaused and unmuted, and while the audio
            // clock is not outrunning playback.
            _audioAudible = bootComplete && !_paused && !_muted && !_audioClock.Outrunning;
            foreach (WaveOutAudioSink sink in _audioSinks)
            {
                sink.Enabled = _audioAudible;
                sink.Volume = _volume;
            }

            CommissioningDriver? commissioning = _commissioning;
            if (commissioning is not null)
            {
                // Ticked with emulated milliseconds. The driver is dropped once the clock is set,
                // no stake acceptance is pending, and the display has left commissioning.
                commissioning.Tick(machine, machine.Cpu.Cycles / (ClockHz / 1000), machine.TotalResetReentryCount > 0);
                if (commissioning.ClockSet && !commissioning.StakeAcceptPending &&
                    !CommissioningDriver.IsStillCommissioning(machine.Bus.Fpga.Display.Text))
                {
                    _commissioning = null;
                }
            }

            if (_stationCommissioning.Count != 0)
            {
                foreach ((int board, Machine station) in cabinet.Stations)
                {
                    if (_stationCommissioning.TryGetValue(board, out CommissioningDriver? driver))
                    {
                        driver.Tick(station, station.Cpu.Cycles / (ClockHz / 1000), station.TotalResetReentryCount > 0);
                        if (driver.ClockSet && !driver.StakeAcceptPending &&
                            !CommissioningDriver.IsStillCommissioning(station.Bus.Fpga.Display.Text))
                        {
                            _stationCommissioning.Remove(board);
                        }
                    }
                }
            }

            // Every station's schedule is reattached and ticked each batch.
            foreach ((int board, Machine station) in cabinet.Stations)
            {
                if (_stationConfigurators.TryGetValue(board, out WallConfiguratorSchedule? schedule))
                {
                    schedule.Attach(station);
                    schedule.Tick();
                }
            }

            // While paused, snapshots still publish at the run rate with 0 MHz. Both baselines are
            // reset so the pause counts neither as throttle debt nor as slow running.
            if (_paused)
            {
                if (publishWall.ElapsedMilliseconds >= RunSnapshotIntervalMs)
                {
                    PublishSnapshot(cabinet, bootComplete, 0, reelFailureLoopBaseline);
                    publishWall.Restart();
                }

                throttleBaseCycles = machine.Cpu.Cycles;
                throttleWall.Restart();
                rateBaseCycles = machine.Cpu.Cycles;
                rateWall.Restart();

                Thread.Sleep(10);
                continue;
            }

            // Unpaced during boot and in fast mode. On a change of mode, the throttle baseline
            // resets so the switch causes no burst and no long sleep.
            bool uncapped = !bootComplete || _fast;
            if (uncapped != lastUncapped)
            {
                throttleBaseCycles = machine.Cpu.Cycles;
                throttleWall.Restart();
                lastUncapped = uncapped;
            }

            if (runner is not null)
            {
                // Linked boards advance together by 200,000 cycles.
                runner.Run(RunnerBatchCycles);
            }
            else
            {
                // A lone board steps 25,000 instructions, stopping early on a halt or
                // cancellation. The community bank then advances by the cycles actually used.
                long batchTarget = checked(machine.Cpu.InstructionsExecuted + BatchInstructions);
                long baseline = machine.Cpu.Cycles;
                while (machine.Cpu.InstructionsExecuted < batchTarget &&
                    !machine.Cpu.HaltDiagnostic &&
                    !_stop.IsCancellationRequested)
                {
                    machine.Step();
                }

                cabinet.Bank?.Advance(machine.Cpu.Cycles - baseline);
            }

            // A halted board throws, which ends the engine through Run's catch.
            if (machine.Cpu.HaltDiagnostic)
            {
                throw new InvalidOperationException(
                    $"ColdFire halted on a diagnostic at PC 0x{machine.Cpu.PC:X8}.");
            }

            foreach ((int board, Machine station) in cabinet.Stations)
            {
                if (station.Cpu.HaltDiagnostic)
                {
                    throw new InvalidOperationException(
                        $"ColdFire on board {board} halted on a diagnostic at " +
                        $"PC 0x{station.Cpu.PC:X8}.");
                }
            }

            // The game count before the accounting tick, taken only for a single cabinet, detects
            // a finished game for rewind capture.
            int boardGamesBefore = cabinet.Stations.Count == 0
                ? _accounting?.GamesPlayed ?? 0
                : 0;

            foreach ((int _, CabinetAccounting accounting) in _boardAccounting)
            {
                accounting.Tick();
            }

            if (cabinet.Stations.Count == 0 && _accounting is not null &&
                _accounting.GamesPlayed > boardGamesBefore)
            {
                CaptureRewindBoundary(machine, _accounting.Capture());
            }

            // Falls back to the master when no accounted board was set.
            RecordActivityGame(_accountedMachine ?? machine);
            RecordChannelSignals(cabinet);

            // Autoplay is evaluated only once boot has completed.
            if (_autoplay && bootComplete)
            {
                // Seat ticks need no top feature running and at least one seat with autoplay on;
                // stop checks still run either way.
                bool checkpointAllows = !TopFeatureRunning(cabinet) && _seats.Any(seat => IsAutoplayOn(seat.Board));
                (int gamesOnBoards, long? drift) = CaptureAutoplayProgress(cabinet);
                long nowMs = machine.Cpu.Cycles / (ClockHz / 1000);
                // Seat 0's driver judges cabinet-wide stops using the summed games and drift.
                CabinetAutoplay driver = _seats[0].Driver;
                if (_autoplayActivationPending)
                {
                    // A pending activation records the current games and time as the origin for
                    // the game limit.
                    driver.BeginActivation(gamesOnBoards, nowMs);
                    activationStartGames = gamesOnBoards;
                    _autoplayActivationPending = false;
                }

                AutoplayStopReason stopReason =
                    driver.EvaluateCabinetStop(gamesOnBoards, drift, nowMs, checkpointAllows);
                if (stopReason != AutoplayStopReason.None)
                {
                    StopAutoplay(stopReason, gamesOnBoards - activationStartGames, drift);
                }

                // Rechecked because StopAutoplay may have just cleared the flag.
                if (_autoplay && checkpointAllows)
                {
                    foreach (AutoplaySeat seat in _seats)
                    {
                        if (IsAutoplayOn(seat.Board))
                        {
                            seat.Tick();
                            RecordAutoplaySignals(seat);
                        }
                    }
                }
            }

            if (!bootComplete)
            {
                bool lampsLit = machine.Bus.Fpga.SnapshotLampBlock().Any(value => value != 0);
                // Boot ends when reels are homed, any lamp word is nonzero and commissioning is
                // not required.
                bootComplete = CabinetBootGate.ReelsHomed(machine)
                    && lampsLit
                    && !RequiresCommissioning(machine);
                if (bootComplete)
                {
                    // Reel failures are counted from this point, and pacing starts from a fresh
                    // baseline.
                    reelFailureLoopBaseline = machine.ReelFailureLoopCount;
                    throttleBaseCycles = machine.Cpu.Cycles;
                    throttleWall.Restart();
                }
            }

            if (rateWall.ElapsedMilliseconds >= 250)
            {
                // Sampled every 250 ms or more. 10,000,000 cycles in 0.25 s gives 40 MHz, which
                // the audio clock receives as a ratio of 1.0.
                measuredMhz = (machine.Cpu.Cycles - rateBaseCycles) / rateWall.Elapsed.TotalSeconds / 1_000_000.0;
                rateBaseCycles = machine.Cpu.Cycles;
                rateWall.Restart();

                _audioClock.Update(measuredMhz / (ClockHz / 1_000_000.0));
                UpdatePace(measuredMhz, capped: bootComplete && !_fast && !_paused);
            }

            int intervalMs = bootComplete ? RunSnapshotIntervalMs : BootSnapshotIntervalMs;
            if (publishWall.ElapsedMilliseconds >= intervalMs)
            {
                PublishSnapshot(cabinet, bootComplete, measuredMhz, reelFailureLoopBaseline);
                publishWall.Restart();
            }

            if (uncapped)
            {
                throttleBaseCycles = machine.Cpu.Cycles;
                throttleWall.Restart();
                Thread.Yield();
            }
            else if (machine.Cpu.Cycles < throttleBaseCycles)
            {
                throttleBaseCycles = machine.Cpu.Cycles;
                throttleWall.Restart();
            }
            else
            {
                // Emulated time minus wall time since the baseline. 4,400,000 cycles is 110 ms, so
                // against 100 ms of wall time that is +10 ms, and the thread sleeps 9 ms.
                double aheadMs =
                    ((machine.Cpu.Cycles - throttleBaseCycles) / (double)ClockHz -
                    throttleWall.Elapsed.TotalSeconds) * 1000;

                if (aheadMs < -MaxThrottleDebtMs)
                {
                    // Too far behind to catch up: drop the debt.
                    throttleBaseCycles = machine.Cpu.Cycles;
                    throttleWall.Restart();
                }
                else if (aheadMs > 2)
                {
                    // Thread.Sleep rounds up to the next scheduler tick, so sleep one millisecond short.
                    Thread.Sleep(Math.Clamp((int)aheadMs - 1, 1, 20));
                }
                else
                {
                    Thread.Yield();
                }
            }
        }
    }

    /// <summary>
    /// Tracks whether the capped machine runs below the warning fraction of real time; after a
    /// sustained stretch the pace is published as a percentage.
    /// </summary>
    private void UpdatePace(double measuredMhz, bool capped)
    {
        // Fast mode, pause, boot, or any speed of at least 32 MHz clears the warning at once.
        if (!capped || measuredMhz >= ClockHz / 1_000_000.0 * PaceWarningFraction)
        {
            _slowSinceTicks = long.MinValue / 2;
            _pacePercent = -1;
            return;
        }

        // The first slow reading only starts the timer.
        if (_slowSinceTicks == long.MinValue / 2)
        {
            _slowSinceTicks = Environment.TickCount64;
            return;
        }

        if (Environment.TickCount64 - _slowSinceTicks >= PaceWarningMilliseconds)
        {
            // After 3,000 ms of slowness, 24 MHz against 40 MHz is published as 60.
            _pacePercent = (int)Math.Round(measuredMhz / (ClockHz / 1_000_000.0) * 100);
        }
    }

    private void DrainCommands(RunningCabinet cabinet)
    {
        // Runs every queued command, including any enqueued while draining.
        while (_commands.TryDequeue(out Action<RunningCabinet>? command))
        {
            command(cabinet);
        }
    }

    private void PublishSnapshot(RunningCabinet cabinet, bool bootComplete, double measuredMhz, long reelFailureLoopBaseline)
    {
        // Paused outranks Running, which outranks Booting.
        CabinetRunState state = _paused
            ? CabinetRunState.Paused
            : bootComplete
                ? CabinetRunState.Running
                : CabinetRunState.Booting;
        Volatile.Write(ref _publishedSnapshot, BuildSnapshot(cabinet, bootComplete, measuredMhz, state, DescribeBootGate(cabinet.Master, bootComplete), reelFailureLoopBaseline));
    }

    private CabinetSnapshot BuildSnapshot(
        RunningCabinet cabinet,
        bool bootComplete,
        double measuredMhz,
        CabinetRunState state,
        string bootGate,
        long reelFailureLoopBaseline)
    {
        Machine machine = cabinet.Master;
        // The top-level fields describe the master alone; stations come through Boards.
        ReelSnapshot[] reels = machine.Bus.Fpga.Reels.Select(reel => new ReelSnapshot(
            reel.Index,
            reel.Position,
            reel.SymbolCount,
            reel.StepsPerSymbol,
            reel.HomingComplete,
            CabinetBootGate.IsMechanism(reel))).ToArray();

        CcTalkCoinAcceptor acceptor = machine.Bus.Mbar.CoinAcceptor;
        CcTalkHopper hopper = machine.Bus.Mbar.HopperA;
        Dictionary<string, bool> inputs = CabinetInputCatalog.Definitions.ToDictionary(
            item => item.Key,
            item => machine.Bus.Fpga.IsInputDown(item.Value.Name),
            StringComparer.OrdinalIgnoreCase);

        var snapshot = new CabinetSnapshot(
            state,
            bootComplete,
            bootGate,
            machine.Cpu.InstructionsExecuted,
            machine.Cpu.Cycles,
            measuredMhz,
            machine.Cpu.PC,
            bootComplete ? machine.ReelFailureLoopCount - reelFailureLoopBaseline : 0L,
            CabinetBootGate.HomedReelCount(machine),
            CabinetBootGate.DrivenReelCount(machine),
            reels,
            machine.Bus.Fpga.SnapshotLampMatrix(),
            machine.Bus.Fpga.SnapshotNamedLamps(),
            inputs,
            machine.Bus.Fpga.Display.Text,
            FormatDisplay(machine.Bus.Fpga),
            acceptor.ValidRequestCount > 0 && acceptor.InvalidRequestCount == 0,
            hopper.ValidRequestCount > 0 && hopper.InvalidRequestCount == 0,
            acceptor.CreditEventCounter,
            acceptor.AcceptedInjectionCount,
            acceptor.RejectedInjectionCount,
            hopper.CoinsDispensed,
            _fast,
            _paused,
            _accounting?.Capture() ?? CabinetAccountingSnapshot.Empty,
            _pacePercent >= 0 ? _pacePercent : null,
            null)
        {
            Boards = cabinet.Stations.Count == 0
                ? []
                : cabinet.Stations.Select(SnapshotStation).ToArray(),
            LampAliases = machine.Bus.Fpga.LampAliases,
            LedDigits = machine.Bus.Fpga.SnapshotLedDigits(),
        };

        StandInMaster? standIn = _standIn;
        snapshot.LinkNotice = standIn is not null && standIn.Seated ? standIn.Describe() : null;
        snapshot.Video = VideoFramesFor(MasterBoard, machine);
        snapshot.MasterStats = AccountingForBoard(MasterBoard)?.Capture() ?? CabinetAccountingSnapshot.Empty;
        // Totals sum stations only, since MasterStats already carries the master separately.
        snapshot.Totals = cabinet.Stations.Count == 0
            ? CabinetAggregateSnapshot.Empty
            : CabinetAggregateSnapshot.Sum(cabinet.Stations.Select(station =>
                AccountingForBoard(station.Board)?.Capture() ?? CabinetAccountingSnapshot.Empty));
        return snapshot;
    }

    private BoardSnapshot SnapshotStation((int Board, Machine Machine) station)
    {
        PlutoFpga fpga = station.Machine.Bus.Fpga;
        CcTalkCoinAcceptor acceptor = station.Machine.Bus.Mbar.CoinAcceptor;
        // The homed count is derived from the same reel array the snapshot carries.
        ReelSnapshot[] reels = fpga.Reels.Select(reel => new ReelSnapshot(
            reel.Index,
            reel.Position,
            reel.SymbolCount,
            reel.StepsPerSymbol,
            reel.HomingComplete,
            CabinetBootGate.IsMechanism(reel))).ToArray();

        return new BoardSnapshot(
            station.Board,
            reels,
            reels.Count(reel => reel.Homed),
            fpga.SnapshotLampMatrix(),
            fpga.SnapshotNamedLamps(),
            CabinetInputCatalog.Definitions.ToDictionary(
                item => item.Key,
                item => fpga.IsInputDown(item.Value.Name),
                StringComparer.OrdinalIgnoreCase),
            fpga.Display.Text,
            acceptor.AcceptedInjectionCount,
            acceptor.RejectedInjectionCount,
            station.Machine.Bus.Mbar.HopperA.CoinsDispensed)
        {
            LampAliases = fpga.LampAliases,
            LedDigits = fpga.SnapshotLedDigits(),
            Video = VideoFramesFor(station.Board, station.Machine),
            Stats = AccountingForBoard(station.Board)?.Capture() ?? CabinetAccountingSnapshot.Empty
        };
    }

    /// <summary>
    /// The video frames of a board's cards, captured at most every <see cref="VideoFrameIntervalMs"/>
    /// and only while a card has been touched; a card without a new frame keeps its previous one.
    /// </summary>
    private IReadOnlyList<CalypsoFrame> VideoFramesFor(int board, Machine machine)
    {
        // When no card has been touched, an empty list is returned and the cache is left as it
        // was.
        IReadOnlyList<CalypsoVideo> cards = machine.Bus.VideoCards;
        bool anyTouched = false;
        foreach (CalypsoVideo card in cards)
        {
            anyTouched |= card.Touched;
        }

        if (!anyTouched)
        {
            return [];
        }

        long now = Environment.TickCount64;
        // Within 50 ms of the last capture the cached frames are reused unchanged.
        if (_videoFrames.TryGetValue(board, out (long At, CalypsoFrame[] Frames) cached) &&
            now - cached.At < VideoFrameIntervalMs)
        {
            return cached.Frames;
        }

        var frames = new CalypsoFrame[cards.Count];
        for (int index = 0; index < cards.Count; index++)
        {
            // A card with no new frame falls back to its previous frame at the same index.
            frames[index] = cards[index].CaptureFrame() ?? (cached.Frames is { } f && index < f.Length ? f[index] : null)!;
        }

        _videoFrames[board] = (now, frames);
        return frames;
    }

    private string DescribeBootGate(Machine machine, bool bootComplete)
    {
        if (bootComplete)
        {
            return "Healthy main loop";
        }

        // Only text containing a letter replaces the remembered message. Digits or symbols alone
        // leave it as it was.
        string? display = machine.Bus.Fpga.Display.Text?.Trim();
        if (!string.IsNullOrEmpty(display))
        {
            if (display.Any(char.IsLetter))
            {
                _lastDisplayMessage = display;
            }
        }

        // Keep naming the last message the display showed during boot.
        if (!string.IsNullOrEmpty(_lastDisplayMessage))
        {
            return _lastDisplayMessage;
        }

        // The staged checks follow boot order: RAM clear, security meter, coin acceptor, hopper,
        // reel homing, commissioning, and finally lamps.
        if (machine.RamClearedLogCount == 0)
        {
            if (machine.TotalResetReentryCount != 0)
            {
                return "Applying operator RAM clear";
            }

            return "C runtime, CompactFlash and battery checks";
        }

        if (machine.Bus.Fpga.SecurityMeter.Exchanges.Count == 0)
        {
            return "Security meter handshake";
        }

        if (machine.Bus.Mbar.CoinAcceptor.ValidRequestCount == 0)
        {
            return "ccTalk coin acceptor";
        }

        if (machine.Bus.Mbar.HopperA.ValidRequestCount == 0)
        {
            return "ccTalk hopper";
        }

        int driven = CabinetBootGate.DrivenReelCount(machine);
        int homed = CabinetBootGate.HomedReelCount(machine);
        if (homed < driven)
        {
            return $"Reel homing ({homed}/{driven})";
        }

        if (RequiresCommissioning(machine))
        {
            return "Operator commissioning: setting the cabinet clock";
        }

        return "Waiting for first lamp animation";
    }

    /// <summary>
    /// Shows the last 320 recent display bytes, with printable ASCII as characters and everything
    /// else as hex, so 0x0D appears as "&lt;0D&gt;".
    /// </summary>
    private static string FormatDisplay(PlutoFpga fpga)
    {
        IReadOnlyList<byte> recent = fpga.Display.SnapshotRecentDisplayBytes();
        if (recent.Count == 0)
        {
            return "(display wire has not transmitted yet)";
        }

        var builder = new StringBuilder(recent.Count * 2);
        foreach (byte value in recent.TakeLast(DisplayByteLimit))
        {
            if (value is >= 0x20 and <= 0x7E)
            {
                builder.Append((char)value);
            }
            else
            {
                builder.Append('<');
                builder.Append(value.ToString("X2"));
                builder.Append('>');
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// A placeholder for times when no machine exists, before the thread starts or after a fatal
    /// error. Every lamp and input is reported off.
    /// </summary>
    private static CabinetSnapshot EmptySnapshot(CabinetRunState state, string bootGate, string? error = null) =>
        new(
            state,
            false,
            bootGate,
            0L,
            0L,
            0d,
            0u,
            0L,
            0,
            0,
            Array.Empty<ReelSnapshot>(),
            new uint[16],
            CabinetLampCatalog.Definitions.Keys.ToDictionary(name => name, _ => false, StringComparer.OrdinalIgnoreCase),
            CabinetInputCatalog.Definitions.Keys.ToDictionary(name => name, _ => false, StringComparer.OrdinalIgnoreCase),
            new string(' ', 16),
            "(waiting for the machine thread)",
            false,
            false,
            0,
            0L,
            0L,
            0L,
            false,
            false,
            CabinetAccountingSnapshot.Empty,
            null,
            error);

    /// <summary>
    /// How long autoplay stays held after the master's feature or reels last showed activity.
    /// </summary>
    private static readonly TimeSpan TopFeatureTail = TimeSpan.FromSeconds(4);

    /// <summary>
    /// The boards of one power-up and the bank of a single cabinet. A new one is built at every
    /// power-up.
    /// </summary>
    private sealed class RunningCabinet
    {
        public RunningCabinet(Machine master, IReadOnlyList<(int Board, Machine Machine)> stations, CommunityBank? bank)
        {
            Master = master;
            Stations = stations;
            Bank = bank;
        }

        public Machine Master { get; }

        public IReadOnlyList<(int Board, Machine Machine)> Stations { get; }

        public CommunityBank? Bank { get; }

        public bool TryForBoard(int board, out Machine machine)
        {
            if (board == MasterBoard)
            {
                machine = Master;
                return true;
            }

            foreach ((int candidate, Machine station) in Stations)
            {
                if (candidate == board)
                {
                    machine = station;
                    return true;
                }
            }

            // An unknown board still sets the out value to the master so it is never null, and
            // callers must check the result.
            machine = Master;
            return false;
        }
    }

    /// <summary>
    /// Stored as an int in _restartRequest, where None (0) means the run ends without a restart.
    /// </summary>
    private enum RestartKind
    {
        None = 0,
        PowerCycle = 1,
        ClearRam = 2,
        RestoreBattery = 3,
        RebindScope = 4,
    }
}
