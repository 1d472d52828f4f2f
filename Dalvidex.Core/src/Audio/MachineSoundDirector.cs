/*
 * Turns per-frame running coin totals and reel positions into one-shot and looping voices on the
 * mixer. Update compares each audible frame with the stored baseline. Rises in the accepted and
 * refused totals fire capped one-shots at once. Rises in the dispensed total go into a bounded
 * queue that is voiced one coin per interval. The hopper motor and reel loops follow tick
 * deadlines that those steps push out. Every tick passed in must be a Stopwatch timestamp, because
 * the hold lengths are converted with Stopwatch.Frequency.
 */
using System;
using System.Diagnostics;
using Dalvidex.Core.Audio;

namespace Dalvidex.Core.Audio;

/// <summary>Decides which machine sound plays, from what changed between frames.</summary>
/// <remarks>
///     Stateful, and deliberately a value of last-seen inputs rather than entities: nothing
///     here knows about the bus, the command FIFO, or the renderer. The machine-tick thread
///     calls <see cref="Update"/> once per driven frame with its own live counters and
///     positions; <see cref="MachineSoundMixer"/> turns the triggers into something audible.
///     <see cref="Silence"/> stops both loops whenever the session goes quiet, so a mid-spin
///     recovery cannot leave the reels spinning over a console nobody is listening to.
/// </remarks>
public sealed class MachineSoundDirector
{
    /// <summary>Cadence of the hopper's coin-out cycle.</summary>
    public const int HopperCoinIntervalMs = 140;

    /// <summary>How long the motor keeps running after the last coin was voiced.</summary>
    public const int HopperMotorTailMs = 300;

    /// <summary>
    /// How long the reel-spin loop stays wanted after the last frame in which a driven reel
    /// position changed.
    /// </summary>
    public const int ReelHoldMs = 300;

    /// <summary>Coins the payout may ask for that have not yet been voiced.</summary>
    public const int MaxPendingHopperCoins = 6;

    /// <summary>
    /// Most coin-in voices one frame may start; the part of a larger rise above this is never
    /// voiced.
    /// </summary>
    private const int CoinInCap = 3;

    /// <summary>Most coin-rejected voices one frame may start.</summary>
    private const int CoinRejectCap = 8;

    private readonly MachineSoundMixer _mixer;
    private readonly MachineSoundBank _bank;
    /// <summary>
    /// False until the first Rebaseline, and until then Update only records the inputs.
    /// </summary>
    private bool _baselined;
    /// <summary>
    /// Coin totals as of the last frame read; each audible frame voices only the rise above these.
    /// </summary>
    private long _coinsAccepted;
    private long _coinsRefused;
    private long _coinsDispensed;
    private int _pendingHopperCoins;
    /// <summary>
    /// The loop state last asked for; SetLoop calls the mixer only when the wanted state differs,
    /// so a loop is started or stopped once per change rather than every frame.
    /// </summary>
    private bool _hopperLoopOn;
    private bool _reelLoopOn;
    /// <summary>
    /// Keys the mixer matches by reference to find this director's loop voices; SetLoop also
    /// compares against _hopperLoopKey to pick which start counter to raise.
    /// </summary>
    private readonly object _hopperLoopKey = new();
    private readonly object _reelLoopKey = new();
    /// <summary>
    /// _reelPositions holds last frame's driven positions and _drivenPositions is the reused buffer
    /// for this frame's; they must stay separate arrays, or the comparison would always find them
    /// equal.
    /// </summary>
    private int[] _reelPositions = Array.Empty<int>();
    private int[] _drivenPositions = Array.Empty<int>();
    /// <summary>
    /// Deadlines in Stopwatch ticks, with long.MinValue meaning none: any now is past it, so the
    /// first queued coin plays at once and neither loop is wanted.
    /// </summary>
    private long _nextHopperCoinTick = long.MinValue;
    private long _hopperMotorUntilTick = long.MinValue;
    private long _reelLoopUntilTick = long.MinValue;

    public MachineSoundDirector(MachineSoundMixer mixer, MachineSoundBank bank)
    {
        ArgumentNullException.ThrowIfNull(mixer);
        ArgumentNullException.ThrowIfNull(bank);
        _mixer = mixer;
        _bank = bank;
    }

    /// <summary>Times each one-shot is scheduled, since this director was built.</summary>
    /// <remarks>
    ///     Scheduled, not audible — the mixer is the judge of capacity and may drop what
    ///     was scheduled (<see cref="MachineSoundMixer.VoicesDropped"/>). That is the point
    ///     of keeping the two numbers apart in a probe line: a count that climbs while
    ///     voices are dropped says the ear heard less than the cabinet asked for.
    /// </remarks>
    public long CoinInCount { get; private set; }

    /// <inheritdoc cref="CoinInCount"/>
    public long CoinRejectedCount { get; private set; }

    /// <inheritdoc cref="CoinInCount"/>
    public long HopperCoinCount { get; private set; }

    /// <summary>Times the motor loop was started, separate from <see cref="HopperCoinCount"/>.</summary>
    public long HopperMotorStartCount { get; private set; }

    /// <inheritdoc cref="CoinInCount"/>
    public long ReelSpinStartCount { get; private set; }

    /// <summary>Coins the payout asked for but the queue's bound discarded.</summary>
    public long HopperCoinsDropped { get; private set; }

    /// <summary>True while the hopper motor loop is scheduled to be sounding. Test and probe.</summary>
    public bool HopperMotorRunning => _hopperLoopOn;

    /// <inheritdoc cref="HopperMotorRunning"/>
    public bool ReelSpinRunning => _reelLoopOn;

    /// <summary>Applies one frame's inputs. The audio thread is never called from here.</summary>
    /// <remarks>
    ///     The first call of a session, or the first audible one after a gap, is read as a
    ///     baseline and voices nothing: no console was audible when those counters rose, so
    ///     there is nothing it would be right to bring up. A counter that falls back means
    ///     the game was switched or its counters cleared, and is read as a new baseline
    ///     rather than as a run of increments.
    /// </remarks>
    public void Update(in MachineSoundInputs inputs, ReadOnlySpan<ReelSoundReading> reels, long nowTicks)
    {
        // Computed before the audible check so that silent frames also refresh the reel baseline.
        var driven = DrivenPositions(reels);
        if (!inputs.Audible)
        {
            // Every inaudible frame re-baselines, so the first audible frame voices only what rose
            // since the last inaudible one.
            Silence();
            Rebaseline(inputs, driven);
            return;
        }
        // Example: accepted dropping from 12 to 0 sets a new baseline at 0 instead of producing a
        // rise of -12.
        if (!_baselined || HasFallen(inputs))
        {
            MachineSoundProbe.Log(_baselined ? "director: a counter fell, re-baselined" : "director: first reading, baseline set");
            Silence();
            Rebaseline(inputs, driven);
            return;
        }

        // Rises are taken against the stored totals before those are overwritten below. Example:
        // accepted 10 to 15 with a cap of 3 starts 3 voices and adds 3 to CoinInCount.
        CoinInCount += PlayIncrement("coin-in", _bank.CoinIn,
            inputs.CoinsAccepted - _coinsAccepted, CoinInCap);
        CoinRejectedCount += PlayIncrement("coin-rejected", _bank.CoinRejected,
            inputs.CoinsRefused - _coinsRefused, CoinRejectCap);
        QueueHopperCoins(inputs.CoinsDispensed - _coinsDispensed);
        // The stored totals move to the full new values even when the cap played fewer, so coins
        // above the cap are never voiced later.
        _coinsAccepted = inputs.CoinsAccepted;
        _coinsRefused = inputs.CoinsRefused;
        _coinsDispensed = inputs.CoinsDispensed;

        // Draining after queuing lets a coin queued this frame play this frame, and the motor is
        // checked after the drain so it sees the new tail deadline.
        DrainHopperQueue(nowTicks);
        UpdateHopperMotorLoop(nowTicks);
        UpdateReelLoop(driven, nowTicks);
    }

    /// <summary>Stops both loops and forgets any time the machine built up.</summary>
    public void Silence()
    {
        // StopLoop leaves an already fading voice alone, so calling this with both loops already
        // off does not restart a fade.
        _mixer.StopLoop(_hopperLoopKey);
        _mixer.StopLoop(_reelLoopKey);
        _hopperLoopOn = false;
        _reelLoopOn = false;
        _pendingHopperCoins = 0;
        _hopperMotorUntilTick = long.MinValue;
        _reelLoopUntilTick = long.MinValue;
        _nextHopperCoinTick = long.MinValue;
    }

    /// <summary>The positions of the driven reels, which the reel loop watches.</summary>
    private ReadOnlySpan<int> DrivenPositions(ReadOnlySpan<ReelSoundReading> reels)
    {
        // Counting first means the buffer is reallocated only when the number of driven reels
        // changes; the second pass fills it in reel order.
        int driven = 0;
        foreach (var r in reels)
        {
            if (r.Driven)
            {
                driven++;
            }
        }
        if (_drivenPositions.Length != driven)
        {
            _drivenPositions = new int[driven];
        }
        int at = 0;
        foreach (var r in reels)
        {
            if (r.Driven)
            {
                _drivenPositions[at++] = r.Position;
            }
        }
        // The span aliases the reused buffer, so it stays valid only until the next call.
        return _drivenPositions;
    }

    private bool HasFallen(in MachineSoundInputs inputs)
    {
        return inputs.CoinsAccepted < _coinsAccepted
            || inputs.CoinsRefused < _coinsRefused
            || inputs.CoinsDispensed < _coinsDispensed;
    }

    private void Rebaseline(in MachineSoundInputs inputs, ReadOnlySpan<int> reelPositions)
    {
        _coinsAccepted = inputs.CoinsAccepted;
        _coinsRefused = inputs.CoinsRefused;
        _coinsDispensed = inputs.CoinsDispensed;
        // Reel positions are baselined too, so the next frame does not read the reels' current
        // state as a spin.
        CopyReelPositions(reelPositions);
        _baselined = true;
    }

    /// <summary>At most <paramref name="cap"/> voices: more than that means more coins than
    /// a test is likely to meet, and the beginning is mostly voices that would have stopped
    /// sounding by the time the reels are done.</summary>
    private int PlayIncrement(string name, short[]? sample, long increment, int cap)
    {
        // A fall cannot reach this point from Update, because HasFallen re-baselines first, so
        // only zero is filtered here in practice.
        if (increment <= 0)
        {
            return 0;
        }
        MachineSoundProbe.Log($"trigger: {name} x{increment}{(sample == null ? " (recording MISSING)" : "")}");
        // Clamped while still long, so a huge rise cannot overflow the int cast.
        var played = (int)Math.Min(increment, cap);
        for (var i = 0; i < played; i++)
        {
            // With a null or empty recording the mixer returns without a voice, yet played still
            // counts it, so these counters measure scheduled triggers.
            _mixer.PlayOneShot(sample);
        }
        return played;
    }

    /// <summary>Queues coins for the hopper to voice, one per coin-out cycle.</summary>
    /// <remarks>
    ///     The queue is bounded and drops the newest coin when full, counted in
    ///     <see cref="HopperCoinsDropped"/>. Dropping the oldest would cost a shot already
    ///     halfway through its interval; dropping the newest costs only a later one, and
    ///     <see cref="CoinInCount"/>'s cap makes the same trade.
    /// </remarks>
    private void QueueHopperCoins(long increment)
    {
        if (increment <= 0)
        {
            return;
        }
        MachineSoundProbe.Log($"trigger: hopper-coin x{increment}{(_bank.HopperCoin == null ? " (recording MISSING)" : "")}");
        // Example: 4 pending and a rise of 5 give min(9, 6) = 6 queued and add 3 to
        // HopperCoinsDropped.
        var queued = Math.Min(_pendingHopperCoins + increment, MaxPendingHopperCoins);
        HopperCoinsDropped += _pendingHopperCoins + increment - queued;
        _pendingHopperCoins = (int)queued;
    }

    /// <summary>Voices at most one queued hopper coin, then waits out its interval.</summary>
    private void DrainHopperQueue(long nowTicks)
    {
        // At most one coin per call, so even a long gap between frames voices a single coin and
        // then waits a full interval from this frame's time.
        if (_pendingHopperCoins <= 0 || nowTicks < _nextHopperCoinTick)
        {
            return;
        }
        _mixer.PlayOneShot(_bank.HopperCoin);
        HopperCoinCount++;
        _pendingHopperCoins--;
        // Example: three queued coins on frames landing at 0, 140 and 280 ms; after the last one
        // the queue is empty but the motor stays wanted until 580 ms.
        _nextHopperCoinTick = nowTicks + HopperCoinIntervalTicks;
        _hopperMotorUntilTick = nowTicks + HopperMotorTailTicks;
    }

    /// <summary>The motor runs for as long as the queue has something to voice, and for a
    /// short tail after it drains.</summary>
    private void UpdateHopperMotorLoop(long nowTicks)
    {
        // The motor is wanted while coins are pending, even past the tail deadline.
        var want = _pendingHopperCoins > 0 || nowTicks <= _hopperMotorUntilTick;
        SetLoop(_hopperLoopKey, _bank.HopperMotor, want, ref _hopperLoopOn, "hopper-motor");
    }

    /// <summary>A changed driven position pushes the hold out; the positions are replaced
    /// on every frame.</summary>
    private void UpdateReelLoop(ReadOnlySpan<int> reelPositions, long nowTicks)
    {
        // The hold is pushed out only on frames where a driven position differs, and positions are
        // copied every frame, so a reel standing still lets the hold lapse 300 ms after its last
        // move.
        if (HaveReelsMoved(reelPositions))
        {
            _reelLoopUntilTick = nowTicks + ReelHoldTicks;
        }
        CopyReelPositions(reelPositions);
        var want = nowTicks <= _reelLoopUntilTick;
        SetLoop(_reelLoopKey, _bank.ReelSpin, want, ref _reelLoopOn, "reel-spin");
    }

    /// <summary>False when the reel set itself changed shape, which is a baseline a
    /// frame early rather than the first reel turning.</summary>
    private bool HaveReelsMoved(ReadOnlySpan<int> reelPositions)
    {
        // A reel starting or stopping being driven changes the length; that frame does not count
        // as movement, and CopyReelPositions then resizes the baseline.
        if (reelPositions.Length != _reelPositions.Length)
        {
            return false;
        }
        return !reelPositions.SequenceEqual(_reelPositions);
    }

    private void CopyReelPositions(ReadOnlySpan<int> reelPositions)
    {
        if (_reelPositions.Length != reelPositions.Length)
        {
            _reelPositions = new int[reelPositions.Length];
        }
        reelPositions.CopyTo(_reelPositions);
    }

    private void SetLoop(object key, short[]? sample, bool running, ref bool state, string name)
    {
        if (running == state)
        {
            return;
        }
        // The flag flips even when the recording is missing or the mixer has no free slot, so the
        // start counter rises once per change either way.
        state = running;
        MachineSoundProbe.Log($"trigger: {name} loop {(running ? "ON" : "OFF")}{(sample == null ? " (recording MISSING)" : "")}");
        if (running)
        {
            _mixer.StartLoop(key, sample);
            if (key == _hopperLoopKey)
            {
                HopperMotorStartCount++;
            }
            else
            {
                ReelSpinStartCount++;
            }
        }
        else
        {
            _mixer.StopLoop(key);
        }
    }

    /// <summary>Ticks at <paramref name="milliseconds"/>, by the timestamp's own scale.</summary>
    /// <remarks>
    ///     A constant rather than a read at each site: every timestamp this takes was cut
    ///     with <see cref="Stopwatch"/>, so a frequency is derived once, at initialisation,
    ///     and the hot path only ever compares two longs.
    /// </remarks>
    private static long MillisecondsToTicks(int milliseconds) =>
        Stopwatch.Frequency * milliseconds / 1000;

    /// <inheritdoc cref="HopperCoinIntervalMs"/>
    private static readonly long HopperCoinIntervalTicks = MillisecondsToTicks(HopperCoinIntervalMs);

    /// <inheritdoc cref="HopperMotorTailMs"/>
    private static readonly long HopperMotorTailTicks = MillisecondsToTicks(HopperMotorTailMs);

    /// <inheritdoc cref="ReelHoldMs"/>
    private static readonly long ReelHoldTicks = MillisecondsToTicks(ReelHoldMs);
}
