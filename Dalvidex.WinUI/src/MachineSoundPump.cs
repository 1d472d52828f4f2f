/*
 * A background thread polls the emulator host every few milliseconds and takes a cabinet snapshot
 * on each pass. It feeds the front door's counters and reels, and those of each board, to that
 * board's own MachineSoundDirector, which is created on first use with one shared sound bank.
 * Around each director update the pump reads the director's event counters and running flags, then
 * diffs them to log what that update raised. Dispose cancels the loop and waits briefly for the
 * thread, and every director is silenced once the loop ends.
 */
using System.Diagnostics;
using Dalvidex.Core.Audio;

namespace Dalvidex.WinUI;

/// <summary>
/// Feeds one <see cref="MachineSoundDirector"/> per machine board while the emulator
/// runs.
/// </summary>
/// <remarks>
/// <para>
/// Each <see cref="CabinetSnapshot"/> carries the front door's counters and reels
/// and those of every other board. Driving a director per board keeps each board's
/// sound state and its counter baseline apart from the other boards'.
/// </para>
/// <para>
/// <b>Pull, not push.</b> A background loop polls the host every
/// <see cref="PollIntervalMs"/> milliseconds and derives sound events from the
/// counters it reads.
/// </para>
/// </remarks>
internal sealed class MachineSoundPump : IDisposable
{
    /// <summary>
    /// Caps how long Dispose waits for the pump thread; when the wait runs out, the pump thread
    /// still silences the directors once its loop ends.
    /// </summary>
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// At 10 ms the loop runs at most about 100 ticks a second, plus the time each tick takes.
    /// </summary>
    private const int PollIntervalMs = 10;

    private readonly EmulatorHost _host;
    private readonly Thread _thread;
    // One director per board, created on that board's first tick.
    private readonly Dictionary<int, MachineSoundDirector> _directors = [];
    /// <summary>
    /// Null until the first director is created, then shared by every director.
    /// </summary>
    private MachineSoundBank? _bank;
    /// <summary>
    /// Reused across boards, and reallocated only when the reel count differs from the previous
    /// call's.
    /// </summary>
    private ReelSoundReading[] _reelPositions = [];
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    internal MachineSoundPump(EmulatorHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        // A background thread does not keep the process alive, and it starts here, so ticks can
        // begin before the constructor returns.
        _thread = new Thread(Run) { IsBackground = true, Name = "DALVIDEX machine sounds" };
        _thread.Start();
    }

    /// <summary>
    /// The front door's director, for tests.
    /// </summary>
    internal MachineSoundDirector? Director => _directors.GetValueOrDefault(0);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        // Joining from the pump thread itself would only wait on itself until the timeout, so that
        // case is skipped.
        if (_thread.IsAlive && Thread.CurrentThread != _thread)
            _thread.Join(JoinTimeout);
        _stop.Dispose();
    }

    private void Run()
    {
        CancellationToken stop = _stop.Token;
        while (!stop.IsCancellationRequested)
        {
            try { Tick(); }
            // Device loss or teardown between the host read and a board call: the
            // next tick re-reads the host and the loop ends with Dispose's cancel.
            catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException)
            { MachineSoundProbe.Log($"pump: tick failed: {e.Message}"); }

            // The sleep also follows a failed tick, so a lasting fault is retried and logged once
            // per poll.
            Thread.Sleep(PollIntervalMs);
        }

        // Silenced here, on the pump thread, so a tick that outlasts Dispose's join never races
        // this.
        foreach (MachineSoundDirector director in _directors.Values)
            director.Silence();
    }

    private void Tick()
    {
        // Without a snapshot nothing changes, and every director keeps its counter baseline until
        // the next tick.
        if (!_host.TryGetSnapshot(out CabinetSnapshot? snapshot) || snapshot is null)
            return;

        int sampleRate = _host.AudioSampleRateHz;
        // Returning here, before any director exists, keeps the shared bank from being built at a
        // rate of zero or below.
        if (sampleRate <= 0) return;
        // Muting is passed in as a flag and does not skip the update, so the directors still
        // receive the counters on muted ticks.
        bool audible = _host.AudioAudible && _host.MachineSoundsEnabled;
        // All boards in one tick share this timestamp.
        long now = Stopwatch.GetTimestamp();

        // The front door reads the cabinet's own counters and reels.
        var inputs = new MachineSoundInputs(
            audible, snapshot.CoinsAccepted, snapshot.CoinsRejected, snapshot.CoinsDispensed);
        // Board key 0 is the front door, the key that Director reads.
        Update(0, sampleRate, in inputs, snapshot.Reels, now);

        // Every other board from the same snapshot.
        foreach (BoardSnapshot board in snapshot.Boards)
        {
            inputs = new MachineSoundInputs(
                audible, board.CoinsAccepted, board.CoinsRejected, board.CoinsDispensed);
            Update(board.Board, sampleRate, in inputs, board.Reels, now);
        }
    }

    private void Update(int board, int sampleRateHz, in MachineSoundInputs inputs,
        IReadOnlyList<ReelSnapshot> reels, long nowTicks)
    {
        if (!_directors.TryGetValue(board, out MachineSoundDirector? director))
        {
            // LoadBank returns the same bank on every later call, so a later change of sample rate
            // does not rebuild it.
            director = new MachineSoundDirector(_host.MachineSounds(board), LoadBank(sampleRateHz));
            _directors[board] = director;
        }
        // Counters before the update, diffed after it, give the events the update
        // raised.
        long coinIn = director.CoinInCount;
        long rejected = director.CoinRejectedCount;
        long hopperCoins = director.HopperCoinCount;
        long hopperStarts = director.HopperMotorStartCount;
        long reelStarts = director.ReelSpinStartCount;
        bool hopperRunning = director.HopperMotorRunning;
        bool reelsRunning = director.ReelSpinRunning;
        // The span points into the reused buffer, so it is valid only until the next
        // ReadReelPositions call.
        director.Update(in inputs, ReadReelPositions(reels), nowTicks);
        LogSoundEvents(board, director, coinIn, rejected, hopperCoins, hopperStarts, reelStarts,
            hopperRunning, reelsRunning);
    }

    private static void LogSoundEvents(int board, MachineSoundDirector director,
        long coinIn, long rejected, long hopperCoins, long hopperStarts, long reelStarts,
        bool hopperRunning, bool reelsRunning)
    {
        // With coinIn at 5 before the update and 7 after it, this logs count=2; a difference of
        // zero logs nothing.
        LogIncrement(board, "coin-in", director.CoinInCount - coinIn);
        LogIncrement(board, "coin-rejected", director.CoinRejectedCount - rejected);
        LogIncrement(board, "hopper-coin", director.HopperCoinCount - hopperCoins);
        LogIncrement(board, "hopper-motor-start", director.HopperMotorStartCount - hopperStarts);
        LogIncrement(board, "reel-loop-start", director.ReelSpinStartCount - reelStarts);
        // Stops are logged only when a flag goes from running to not running, so a start and stop
        // inside one update logs only the start.
        if (hopperRunning && !director.HopperMotorRunning)
            LogManager.Write(LogChannel.Sound, $"board={board} event=hopper-motor-stop");
        if (reelsRunning && !director.ReelSpinRunning)
            LogManager.Write(LogChannel.Sound, $"board={board} event=reel-loop-stop");
    }

    private static void LogIncrement(int board, string name, long increment)
    {
        if (increment > 0)
            LogManager.Write(LogChannel.Sound, $"board={board} event={name} count={increment}");
    }

    // Built once, when the first director is created, at the host's sample rate.
    private MachineSoundBank LoadBank(int sampleRateHz)
    {
        if (_bank is not null) return _bank;
        // Beside the executable.
        string folder = Path.Combine(AppContext.BaseDirectory, "MachineSounds");
        // The bank reports how many sounds it loaded and how many are missing, and the log line
        // records both.
        _bank = new MachineSoundBank(folder, sampleRateHz);
        MachineSoundProbe.Log($"pump: bank ready at {sampleRateHz} Hz, " +
            $"{_bank.LoadedCount} loaded, {_bank.MissingCount} missing, from {folder}");
        return _bank;
    }

    private ReadOnlySpan<ReelSoundReading> ReadReelPositions(IReadOnlyList<ReelSnapshot> reels)
    {
        // This allocates only when the count changes; an equal count reuses the array and
        // overwrites every slot below.
        if (_reelPositions.Length != reels.Count)
            _reelPositions = new ReelSoundReading[reels.Count];

        for (int i = 0; i < reels.Count; i++)
            _reelPositions[i] = new ReelSoundReading(reels[i].Position, reels[i].Driven);

        return _reelPositions;
    }
}
