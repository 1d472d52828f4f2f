using Dalvidex.Core.Devices;
using Dalvidex.Core.Reels;

namespace Dalvidex.Core.Soak;

public sealed class CabinetAutoplay
{
    private const long CyclesPerMillisecond = 40_000;
    private const int PressMilliseconds = 120;
    private const int PressGapMilliseconds = 180;
    private const int ReelSettleMilliseconds = 150;
    private const int HoldOfferFlashGapMilliseconds = 600;
    private const int NudgeOfferFlashGapMilliseconds = 700;
    private const int HoldOfferDwellMilliseconds = 700;
    private const int HoldConfirmMilliseconds = 900;
    private const int HoldLampSteadyMilliseconds = 700;
    private const int MaxHoldPressAttempts = 3;
    private const int BankSettleMilliseconds = 400;
    private const int MaxRepeatedHoldOffers = 2;
    public const int DefaultStuckTimeoutMilliseconds = 60_000;
    private static readonly string[] ReelButtons = ["hold-1", "hold-2", "hold-3"];
    private static readonly string[] NudgeLamps = ["nudge-now", "nudge-1", "nudge-2", "nudge-3"];
    private readonly bool[] _holdWanted = new bool[ReelButtons.Length];
    private readonly bool[] _holdConfirmed = new bool[ReelButtons.Length];
    private readonly bool[] _holdButtonDown = new bool[ReelButtons.Length];
    private readonly int[] _holdAttempts = new int[ReelButtons.Length];
    private readonly long[] _holdAttemptCycle = new long[ReelButtons.Length];
    private readonly long[] _holdLampLitSinceCycle = new long[ReelButtons.Length];
    private readonly bool[] _holdLampWasLit = new bool[ReelButtons.Length];
    private readonly int[] _holdPositionsAtOffer = new int[ReelButtons.Length];
    // min rather than 0: a freshly constructed autoplay has seen nothing, so nothing it tracks may read as
    // having just happened.
    private long _bankChangedCycle = long.MinValue / 4;
    private long _creditChangedCycle = long.MinValue / 4;
    private long _collectPressedCycle = long.MinValue / 4;
    private long _nudgeLampSeenCycle = long.MinValue / 4;
    private long _holdLampSeenCycle = long.MinValue / 4;
    private long _reelMoveCycleAtHoldOffer = long.MinValue;
    private long _holdOfferOpenedCycle = long.MinValue;
    private long _lastReelMoveCycle = long.MinValue / 4;
    private readonly int[] _lastReelPositions;
    private readonly ReelStripCatalog? _reelCatalog;
    private long _pressClearCycle;
    private int _lastBank;
    private int _lastCredit;
    private int _nextNudgeButton;
    private bool _nudgeOfferActive;
    private bool _holdOfferPlanned;
    private bool _holdOfferCommitted;
    private bool _holdPlanKeepsAWin;
    private bool _holdPlanKeepsAPair;
    private bool _nudgeAnsweredSinceSpin;
    private CabinetOfferRamMap? _offerRamMap;

    // Why ticks are handing back early, and how many times, since the player played. A continuous soak
    // whose bank never moves says only "MACHINE STUCK", which names the verdict and not the cause; this
    // names the cause as a string, because a string is what gets tallied.
    private readonly Dictionary<string, int> _exitsSinceProgress = new(StringComparer.Ordinal);
    // The (cabinet millisecond, bank) of every change since the player played, so every rise and when it
    // came can be seen. Capped, and cleared by MarkProgress.
    private const int MaxRecordedBankChanges = 512;
    private readonly List<(long Milliseconds, int Bank)> _bankChangesSinceProgress = new();
    // The event each collect-gate tick with a bank was still waiting on, since the player played -- a
    // tally, not a last value, so which wait held the gate closed can be told apart from how often.
    private readonly Dictionary<string, int> _quietBlockedBySinceProgress = new(StringComparer.Ordinal);
    private long _quietSinceCycle = long.MinValue / 4;
    private string _lastTickExit = "never ticked";

    public CabinetAutoplay(int reelCount, ReelStripCatalog? reelCatalog = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(reelCount);
        _lastReelPositions = new int[reelCount];
        Array.Fill(_lastReelPositions, -1);
        _reelCatalog = reelCatalog;
    }
    public string LastTickExit
    {
        get => _lastTickExit;
        private set
        {
            _lastTickExit = value;
            _exitsSinceProgress.TryGetValue(value, out var count);
            _exitsSinceProgress[value] = count + 1;
        }
    }
    /// <summary>Tallies of the reason each Tick handed back early, since the player played. Named so that
    /// the next question -- which gate is actually closed -- can be answered without rebuilding the runner
    /// to add a counter.</summary>
    public IReadOnlyDictionary<string, int> TickExitsSinceProgress => _exitsSinceProgress;

    /// <summary>How many ticks the autoplay has stepped since the player played. A persistent soak plays
    /// forever and never Ends, so only MarkProgress resets this.</summary>
    public int TicksSinceProgress { get; private set; }

    /// <summary>Of those ticks, how many found the bank settle window already open. Zero for the whole
    /// segment says a settled bank was never visible to a tick; non-zero says it was.</summary>
    public int BankSettledTicksSinceProgress { get; private set; }

    /// <summary>Tallies of the event each collect-gate tick with a bank was still waiting on, since the
    /// player played.</summary>
    public IReadOnlyDictionary<string, int> QuietBlockedBySinceProgress => _quietBlockedBySinceProgress;

    /// <summary>The longest quiet, in cabinet milliseconds, seen at the collect gate with a bank since the
    /// player played.</summary>
    public long LongestQuietMillisecondsSinceProgress { get; private set; }

    /// <summary>How long, in cabinet milliseconds, the cabinet had been quiet at the last tick.</summary>
    public long QuietMilliseconds { get; private set; }

    public bool CollectWins { get; init; } = true;
    public bool AnswerLitCancel { get; init; } = true;
    /// <summary>How many milliseconds the autoplay may drive without the cabinet's game count changing
    /// before EvaluateCabinetStop reports the machine stuck. Zero disables the check.</summary>
    public int StuckTimeoutMilliseconds { get; init; } = DefaultStuckTimeoutMilliseconds;

    /// <summary>How long the cabinet must sit quiet before the autoplay collects a settled bank or answers
    /// a lit CANCEL.</summary>
    public const int DefaultForcedCollectMilliseconds = 15_000;
    public int ForcedCollectMilliseconds { get; init; } = DefaultForcedCollectMilliseconds;
    public bool ProtectWinningNudgeLines { get; init; } = true;
    public bool TakeHolds { get; init; } = true;
    public bool TakeNudges { get; init; } = true;
    /// <summary>A session that collects while credit is still staked loses that credit; the bank is only
    /// collectable at zero credit, so this holds the settled-bank collect off until then.</summary>
    public bool CollectBankOnlyAtZeroCredit { get; set; }
    public int LitCancelAnswered { get; private set; }
    /// <summary>When set, the autoplay stops once the cabinet has played this many games since the
    /// activation began -- so a session can end where it last balances.</summary>
    public int? StopAfterGames { get; set; }

    /// <summary>When set, the autoplay stops once the live drift reported at a game change reaches this
    /// many pence.</summary>
    public long? StopWhenDriftExceedsPence { get; set; }
    public int StartPresses { get; private set; }
    public int NudgePresses { get; private set; }
    public int NudgeWinPresses { get; private set; }
    public int NudgePartialPresses { get; private set; }
    public int NudgeUnaimedPresses { get; private set; }
    public int HoldOffersTaken { get; private set; }
    public int HoldPresses { get; private set; }
    public int HoldsConfirmed { get; private set; }
    public int HoldRetries { get; private set; }
    public int HoldsAbandoned { get; private set; }
    public int OfferSignalDisagreements { get; private set; }
    public int HoldOffersAbandonedOnMovement { get; private set; }
    public int HoldWinPresses { get; private set; }
    public int HoldPairPresses { get; private set; }
    public int HoldSinglePresses { get; private set; }
    public int HoldOffersDeclined { get; private set; }
    public int CollectPresses { get; private set; }
    public long LastReelMoveCycle => _lastReelMoveCycle;
    public bool GameInProgress { get; private set; }

    public void BeginActivation(int cabinetGames, long nowMilliseconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cabinetGames);
        ArgumentOutOfRangeException.ThrowIfNegative(nowMilliseconds);
        _activationStarted = true;
        _activationStopped = false;
        _activationStartGames = cabinetGames;
        _lastCabinetGames = cabinetGames;
        _lastProgressObservationMilliseconds = nowMilliseconds;
        _activeNoGameMilliseconds = 0;
    }

    /// <summary>Decides one observation's stop, and keeps the clock the decision rests on -- time read
    /// through the caller's chosen cabinet source, so a cabinet whose ROM halts the CPU at attract and
    /// blocks its own cycle clock still accumulates stuck time.</summary>
    public AutoplayStopReason EvaluateCabinetStop(
        int cabinetGames, long? liveDriftPence, long nowMilliseconds, bool driving = true)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cabinetGames);
        ArgumentOutOfRangeException.ThrowIfNegative(nowMilliseconds);
        if (!_activationStarted)
        {
            BeginActivation(cabinetGames, nowMilliseconds);
            return AutoplayStopReason.None;
        }
        if (_activationStopped)
        {
            return AutoplayStopReason.None;
        }

        long elapsed = Math.Max(0L, nowMilliseconds - _lastProgressObservationMilliseconds);
        _lastProgressObservationMilliseconds = nowMilliseconds;

        if (cabinetGames != _lastCabinetGames)
        {
            _lastCabinetGames = cabinetGames;
            _activeNoGameMilliseconds = 0;
            if (StopAfterGames is > 0 && cabinetGames - _activationStartGames >= StopAfterGames.Value)
            {
                _activationStopped = true;
                return AutoplayStopReason.ReachedGameLimit;
            }
            if (StopWhenDriftExceedsPence is > 0
                && liveDriftPence >= StopWhenDriftExceedsPence.Value)
            {
                _activationStopped = true;
                return AutoplayStopReason.DriftExceeded;
            }
        }
        else if (driving)
        {
            _activeNoGameMilliseconds += elapsed;
        }

        if (StuckTimeoutMilliseconds > 0 && _activeNoGameMilliseconds >= StuckTimeoutMilliseconds)
        {
            _activationStopped = true;
            return AutoplayStopReason.Stuck;
        }
        return AutoplayStopReason.None;
    }

    private bool _activationStarted;
    private bool _activationStopped;
    private int _activationStartGames;
    private int _lastCabinetGames;
    private long _lastProgressObservationMilliseconds;
    private long _activeNoGameMilliseconds;

    /// <summary>The player has won something, so whatever the last segment was doing stops being news about
    /// the machine -- the question becomes what it does now.</summary>
    public void MarkProgress()
    {
        _exitsSinceProgress.Clear();
        _bankChangesSinceProgress.Clear();
        _quietBlockedBySinceProgress.Clear();
        TicksSinceProgress = 0;
        BankSettledTicksSinceProgress = 0;
        LongestQuietMillisecondsSinceProgress = 0;
    }

    /// <summary>Every (cabinet millisecond, bank) change since the player played -- the outstanding bank a
    /// continuous soak cannot see, because it never Ends. A change with no reel turning around it is a
    /// dribble.</summary>
    public IReadOnlyList<(long Milliseconds, int Bank)> BankChangesSinceProgress => _bankChangesSinceProgress;

    public void Tick(Machine machine, CabinetMeters meters)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(meters);

        long now = machine.Cpu.Cycles;
        ObserveReels(machine, now);
        if (meters.Bank != _lastBank)
        {
            _lastBank = meters.Bank;
            _bankChangedCycle = now;
            if (_bankChangesSinceProgress.Count < MaxRecordedBankChanges)
            {
                _bankChangesSinceProgress.Add((now / CyclesPerMillisecond, meters.Bank));
            }
        }
        TicksSinceProgress++;

        // A credit change counts as activity like a bank change does: upstream a CASH OUT pays into
        // credit and resets the bank on the same frame, so waiting for the bank to move ignores that.
        if (meters.Credit != _lastCredit)
        {
            _lastCredit = meters.Credit;
            _creditChangedCycle = now;
        }
        // 16M cycles at the machine clock is 400ms: a winning stake counts out close to 40 LED
        // positions a second, so a shorter window pays a partial bank and leaves credit stranded.
        bool bankSettled = now - _bankChangedCycle >= 16_000_000;
        // Every settled tick, win or no win. Zero across the whole segment says the bank was never visibly
        // collectable during a settled tick; a non-zero count says it was, and the missing win is downstream.
        if (bankSettled)
        {
            BankSettledTicksSinceProgress++;
        }
        GameInProgress = now - _lastReelMoveCycle < ReelSettleMilliseconds * CyclesPerMillisecond;

        IReadOnlyDictionary<string, bool> lamps = machine.Bus.Fpga.SnapshotNamedLamps();
        // Read through the catalogue's alias bits: a cabinet can wire the offer lamps elsewhere, and
        // testing one hard-coded position is how the machine-01 nudge hunt never fired.
        CabinetLampAliases aliases = machine.Bus.Fpga.LampAliases;
        if (AnyLampLit(aliases, lamps, NudgeLamps))
        {
            _nudgeLampSeenCycle = now;
        }
        bool nudgeLampOpen = now - _nudgeLampSeenCycle < 28_000_000;
        // The game's remaining-nudge count closes two ways the lamps do not: the cabinet keeps the flash
        // phase dark to start with, and a count that reached zero has had its lamp cleared with it.
        _offerRamMap ??= CabinetOfferRamMap.ForImage(machine.ImageSha256);
        bool ramCountOpen = _offerRamMap is { } ramMap && machine.Bus.ReadByte(ramMap.NudgeCountAddress) != 0;
        bool nudgeOffer = nudgeLampOpen || ramCountOpen;
        if (_offerRamMap is not null && ramCountOpen != nudgeLampOpen)
        {
            OfferSignalDisagreements++;
        }
        if (!nudgeOffer)
        {
            _nudgeOfferActive = false;
        }
        else if (!_nudgeOfferActive)
        {
            _nudgeOfferActive = true;
            _nextNudgeButton = 0;
        }
        // The hold offer blinks the same three lamps, all lit at once; a nudge offer keeps the hold
        // lamps dark, so the same window cannot be both.
        if (!nudgeOffer && AllLampsLit(aliases, lamps, ReelButtons))
        {
            _holdLampSeenCycle = now;
        }
        bool holdOffer = !nudgeOffer && now - _holdLampSeenCycle < 24_000_000;
        if (holdOffer && _holdOfferOpenedCycle == long.MinValue)
        {
            _holdOfferOpenedCycle = now;
        }
        ObserveHoldLamps(aliases, lamps, now);

        // Quiet is measured from the last event the player could have felt, because the settle timer
        // resets on all of them. The press timestamp counts too: a press buys the cabinet a few settled
        // ticks before its lamps and bank react, and treating that gap as "quiet" collects mid-spin.
        _quietSinceCycle = Max(_lastReelMoveCycle, _bankChangedCycle, _creditChangedCycle,
            _holdLampSeenCycle, _nudgeLampSeenCycle, _collectPressedCycle);
        QuietMilliseconds = (now - _quietSinceCycle) / CyclesPerMillisecond;
        // A reel that moves after the plan was made changes what the held reels would do, so the plan is
        // dropped rather than pressed.
        if (holdOffer && _holdOfferPlanned && !_holdOfferCommitted && ReelsMovedSinceOffer(machine))
        {
            ReleaseHeldButtons(machine, now);
            ResetHoldOffer();
            HoldOffersAbandonedOnMovement++;
            holdOffer = false;
        }
        if (!holdOffer)
        {
            ReleaseHeldButtons(machine, now);
            ResetHoldOffer();
        }
        // The hold offer is answered only once the reels have stopped and the bank has settled, and only
        // after the offer has dwelt long enough for its lamps to be read.
        if (holdOffer && TakeHolds && !GameInProgress && bankSettled)
        {
            if (now - _holdOfferOpenedCycle < HoldOfferDwellMilliseconds * CyclesPerMillisecond)
            {
                LastTickExit = "waiting for the hold offer to settle";
                return;
            }
            if (StepHoldOffer(machine, now))
            {
                LastTickExit = "working the hold offer";
                return;
            }
        }

        if (GameInProgress || now < _pressClearCycle)
        {
            LastTickExit = GameInProgress ? "a game is in progress" : "waiting out the gap after a press";
            return;
        }

        if (nudgeOffer && TakeNudges)
        {
            // The lit NUDGE lamps are the presses the game will still accept this spin.
            int nudgesRemaining = CountRemainingNudges(aliases, lamps);
            if (nudgesRemaining == 0)
            {
                LastTickExit = nudgeLampOpen
                    ? "a nudge offer stands but no NUDGE lamp is lit"
                    : "the RAM nudge counter says an offer stands while every NUDGE lamp is dark";
                return;
            }
            NudgePlan? plan = BuildNudgePlan(machine, nudgesRemaining);
            if (plan is null)
            {
                Press(machine, ReelButtons[_nextNudgeButton]);
                _nextNudgeButton = (_nextNudgeButton + 1) % ReelButtons.Length;
                NudgePresses++;
                NudgeUnaimedPresses++;
                LastTickExit = "pressed an unaimed nudge";
            }
            else if (plan.Presses.Count == 0)
            {
                LastTickExit = "holding a nudge offer that already shows a win";
            }
            else
            {
                Press(machine, ReelButtons[plan.Presses[0]]);
                NudgePresses++;
                _nudgeAnsweredSinceSpin = true;
                if (plan.IsWinningLine)
                {
                    NudgeWinPresses++;
                }
                else
                {
                    NudgePartialPresses++;
                }
                LastTickExit = "pressed an aimed nudge";
            }
            return;
        }

        // Whichever event last broke the quiet is the one a bank at the collect gate is waiting on.
        if (meters.Bank > 0)
        {
            string blockedBy = _quietSinceCycle == _lastReelMoveCycle ? "a reel turning"
                : _quietSinceCycle == _bankChangedCycle ? "the bank moving"
                : _quietSinceCycle == _creditChangedCycle ? "credit moving"
                : _quietSinceCycle == _holdLampSeenCycle ? "a hold lamp lit"
                : _quietSinceCycle == _nudgeLampSeenCycle ? "a nudge lamp lit"
                : "our own last collect press";
            _quietBlockedBySinceProgress.TryGetValue(blockedBy, out var seen);
            _quietBlockedBySinceProgress[blockedBy] = seen + 1;
            var quietMilliseconds = (now - _quietSinceCycle) / CyclesPerMillisecond;
            if (quietMilliseconds > LongestQuietMillisecondsSinceProgress)
            {
                LongestQuietMillisecondsSinceProgress = quietMilliseconds;
            }
        }

        bool bankNeedsUs = CollectWins
            && (!CollectBankOnlyAtZeroCredit || meters.Credit == 0)
            && meters.Bank > 0;
        if (bankNeedsUs && bankSettled
            && now - _quietSinceCycle >= ForcedCollectMilliseconds * CyclesPerMillisecond)
        {
            Press(machine, "cancel");
            _collectPressedCycle = now;
            CollectPresses++;
            LastTickExit = "collected a settled bank";
        }
        else if (AnswerLitCancel && aliases.IsLit(lamps, "cancel") && !aliases.IsLit(lamps, "start")
            && now - _quietSinceCycle >= ForcedCollectMilliseconds * CyclesPerMillisecond)
        {
            // The lamp promises a live contract, and it is the cabinet's own instruction.
            Press(machine, "cancel");
            _collectPressedCycle = now;
            CollectPresses++;
            LitCancelAnswered++;
            LastTickExit = "answered a lit CANCEL";
        }
        else
        {
            LastTickExit = meters.Bank > 0
                ? (bankSettled ? "at the collect gate with a settled bank, both routes declined" : "at the collect gate with a bank still counting up")
                : "at the collect gate with nothing banked";
        }

        if (now >= _pressClearCycle
            && aliases.IsLit(lamps, "start")
            && meters.Credit >= meters.Stake && meters.Stake > 0)
        {
            Press(machine, "start");
            StartPresses++;
            _nudgeAnsweredSinceSpin = false;
        }
    }

    private bool StepHoldOffer(Machine machine, long now)
    {
        if (!_holdOfferPlanned)
        {
            PlanHoldOffer(machine);
        }

        bool working = false;
        for (int index = 0; index < _holdWanted.Length; index++)
        {
            if (!_holdWanted[index] || _holdConfirmed[index])
            {
                continue;
            }
            if (!_holdButtonDown[index])
            {
                if (_holdAttempts[index] >= MaxHoldPressAttempts)
                {
                    continue;
                }
                _holdButtonDown[index] = true;
                _holdAttemptCycle[index] = now;
                if (_holdAttempts[index]++ > 0)
                {
                    HoldRetries++;
                }
                machine.ScheduleInput(new ScheduledInputEvent(now, ReelButtons[index], true));
                HoldPresses++;
                CountHoldPress();
                working = true;
            }
            else if (IsHoldConfirmed(index, now))
            {
                _holdConfirmed[index] = true;
                _holdButtonDown[index] = false;
                machine.ScheduleInput(new ScheduledInputEvent(now, ReelButtons[index], false));
                HoldsConfirmed++;
            }
            else if (now - _holdAttemptCycle[index] >= HoldConfirmMilliseconds * CyclesPerMillisecond)
            {
                // No confirmation arrived: start this reel's attempt again if it has presses left.
                _holdButtonDown[index] = false;
                machine.ScheduleInput(new ScheduledInputEvent(now, ReelButtons[index], false));
                if (_holdAttempts[index] >= MaxHoldPressAttempts)
                {
                    HoldsAbandoned++;
                    continue;
                }
                working = true;
            }
            else
            {
                working = true;
            }
        }

        if (!working)
        {
            // Every planned confirmation is in (a reel the plan did not need to hold just times out).
            _holdOfferCommitted = true;
        }
        return working;
    }

    private void PlanHoldOffer(Machine machine)
    {
        _holdOfferPlanned = true;
        Array.Clear(_holdWanted);
        Array.Clear(_holdConfirmed);
        Array.Clear(_holdButtonDown);
        Array.Clear(_holdAttempts);
        for (int index = 0; index < _holdPositionsAtOffer.Length; index++)
        {
            _holdPositionsAtOffer[index] = index < machine.Bus.Fpga.Reels.Count
                ? machine.Bus.Fpga.Reels[index].Position : 0;
        }
        HoldPlan? plan = BuildHoldPlan(machine);
        _holdPlanKeepsAWin = plan?.KeepsAWin ?? false;
        _holdPlanKeepsAPair = plan?.KeepsAPair ?? false;
        foreach (int reel in plan?.Reels ?? [])
        {
            if (reel < _holdWanted.Length)
            {
                _holdWanted[reel] = true;
            }
        }
        // A plan that held exactly what it held last time, and whose offer followed the same reel
        // motion, has learned nothing -- back off after the second repeat rather than answer it a
        // third time.
        int mask = 0;
        for (int bit = 0; bit < _holdWanted.Length; bit++)
        {
            mask |= _holdWanted[bit] ? 1 << bit : 0;
        }
        _repeatedHoldOffers = mask != 0 && mask == _lastHoldMask
            && _lastReelMoveCycle == _reelMoveCycleAtHoldOffer
            ? _repeatedHoldOffers + 1 : 0;
        _lastHoldMask = mask;
        _reelMoveCycleAtHoldOffer = _lastReelMoveCycle;
        if (_repeatedHoldOffers >= MaxRepeatedHoldOffers)
        {
            Array.Clear(_holdWanted);
            mask = 0;
        }
        if (mask == 0)
        {
            HoldOffersDeclined++;
        }
        else
        {
            HoldOffersTaken++;
        }
    }

    private int _lastHoldMask;
    private int _repeatedHoldOffers;

    /// <summary>The claimed reel must be the one whose lamp lit: a button missing its game packet leaves
    /// the claim ticking with every lamp dark.</summary>
    private bool IsHoldConfirmed(int reel, long now)
    {
        if (!_holdLampWasLit[reel])
        {
            return false;
        }
        // A needed confirm needs no wait: the prompt is for committing to unlock a reel still spinning,
        // and a confirm arriving any later is past the point the game will act on.
        bool needs = false;
        bool otherArrived = false;
        for (int other = 0; other < _holdWanted.Length; other++)
        {
            if (other != reel && !_holdWanted[other])
            {
                needs = true;
                otherArrived |= !_holdLampWasLit[other];
            }
        }
        return !needs ? now - _holdLampLitSinceCycle[reel] >= HoldLampSteadyMilliseconds * CyclesPerMillisecond
            : otherArrived;
    }

    private void ObserveHoldLamps(CabinetLampAliases aliases, IReadOnlyDictionary<string, bool> lamps, long now)
    {
        // Every reel's offer lamp read through the same alias map the hold offer uses -- a claimed reel's
        // lamp is tracked here from the very same read the decision itself then makes.
        for (int reel = 0; reel < _holdLampWasLit.Length; reel++)
        {
            bool lit = aliases.IsLit(lamps, ReelButtons[reel]);
            // Steadiness is measured from the first lit observation.
            if (lit && !_holdLampWasLit[reel])
            {
                _holdLampLitSinceCycle[reel] = now;
            }
            _holdLampWasLit[reel] = lit;
        }
    }

    /// <summary>Whether any reel has moved from the position it showed when the hold offer was
    /// planned.</summary>
    private bool ReelsMovedSinceOffer(Machine machine)
    {
        bool moved = false;
        for (int index = 0; index < _holdPositionsAtOffer.Length; index++)
        {
            moved |= index < machine.Bus.Fpga.Reels.Count
                && machine.Bus.Fpga.Reels[index].Position != _holdPositionsAtOffer[index];
        }
        return moved;
    }

    private void ReleaseHeldButtons(Machine machine, long now)
    {
        for (int index = 0; index < _holdButtonDown.Length; index++)
        {
            if (_holdButtonDown[index])
            {
                _holdButtonDown[index] = false;
                machine.ScheduleInput(new ScheduledInputEvent(now, ReelButtons[index], false));
            }
        }
    }

    private void ResetHoldOffer()
    {
        _holdOfferPlanned = false;
        _holdOfferCommitted = false;
        _holdOfferOpenedCycle = long.MinValue;
        Array.Clear(_holdWanted);
        Array.Clear(_holdConfirmed);
        Array.Clear(_holdAttempts);
    }

    /// <summary>The press count of the hold that was actually made: a kept pair and a lone one are
    /// different claims about what the game would score, and only the first can complete a win being
    /// confirmed.</summary>
    private void CountHoldPress()
    {
        if (_holdPlanKeepsAWin)
        {
            HoldWinPresses++;
            return;
        }
        if (_holdPlanKeepsAPair)
        {
            HoldPairPresses++;
            return;
        }
        HoldSinglePresses++;
    }

    private void ObserveReels(Machine machine, long now)
    {
        // A stored position only counts once the reel index has a slot.
        foreach (var reel in machine.Bus.Fpga.Reels)
        {
            if (reel.Index < _lastReelPositions.Length && _lastReelPositions[reel.Index] != reel.Position)
            {
                bool seen = _lastReelPositions[reel.Index] >= 0;
                _lastReelPositions[reel.Index] = reel.Position;
                if (seen)
                {
                    // The first observation is the power-on arrival, not a game in progress.
                    _lastReelMoveCycle = now;
                }
            }
        }
    }

    private static long Max(long a, long b, long c, long d, long e, long f) =>
        Math.Max(Math.Max(Math.Max(a, b), Math.Max(c, d)), Math.Max(e, f));

    private static bool AnyLampLit(
        CabinetLampAliases aliases,
        IReadOnlyDictionary<string, bool> lamps,
        IReadOnlyList<string> names)
    {
        bool lit = false;
        for (int index = 0; index < names.Count; index++)
        {
            lit |= aliases.IsLit(lamps, names[index]);
        }
        return lit;
    }

    private static bool AllLampsLit(
        CabinetLampAliases aliases,
        IReadOnlyDictionary<string, bool> lamps,
        IReadOnlyList<string> names)
    {
        bool all = true;
        for (int index = 0; index < names.Count; index++)
        {
            all &= aliases.IsLit(lamps, names[index]);
        }
        return all;
    }

    /// <summary>How many of the three contract NUDGE lamps are lit -- every one of them is a press the
    /// game will accept this spin.</summary>
    private static int CountRemainingNudges(CabinetLampAliases aliases, IReadOnlyDictionary<string, bool> lamps)
    {
        return Enumerable.Range(1, ReelButtons.Length)
            .Count(index => aliases.IsLit(lamps, $"nudge-{index}"));
    }

    private NudgePlan? BuildNudgePlan(Machine machine, int nudgesRemaining)
    {
        List<NudgePlanReel>? reels = ReadPaylineReels(machine);
        return reels is null ? null : NudgePlanner.Plan(reels, nudgesRemaining, ProtectWinningNudgeLines);
    }

    /// <summary>What the reels already show, for the hold offer's own plan -- the same catalogue read
    /// the nudge plan uses, so the hold is evaluated on the exact arrangement the nudge then completes.</summary>
    private HoldPlan? BuildHoldPlan(Machine machine)
    {
        List<NudgePlanReel>? reels = ReadPaylineReels(machine);
        return reels is null ? null : HoldPlanner.Plan(reels, _nudgeAnsweredSinceSpin);
    }

    private List<NudgePlanReel>? ReadPaylineReels(Machine machine)
    {
        if (_reelCatalog is null)
        {
            return null;
        }
        var reels = new List<NudgePlanReel>();
        foreach (var reel in machine.Bus.Fpga.Reels)
        {
            if (!_reelCatalog.TryGetReel(reel.Index, out var definition) || definition is null
                || reel.Index >= ReelButtons.Length)
            {
                continue;
            }
            if (reel.SymbolCount != definition.SymbolCount)
            {
                // The cabinet's wiring does not match the catalogue card: reading the position
                // table would name a symbol that is not there, so the plan is not trusted.
                return null;
            }
            int payline = ReelStripCatalog.PaylineIndex(
                reel.Position, reel.SymbolCount, reel.StepsPerSymbol);
            var planReel = NudgePlanReel.FromCatalog(_reelCatalog, reel.Index, payline);
            if (planReel is not null)
            {
                reels.Add(planReel);
            }
        }
        return reels;
    }

    private void Press(Machine machine, string input)
    {
        CabinetInputDefinition definition = CabinetInputCatalog.Get(input);
        long pressed = machine.Cpu.Cycles;
        long released = pressed + PressMilliseconds * CyclesPerMillisecond;
        machine.ScheduleInput(new ScheduledInputEvent(pressed, definition.Name, true));
        machine.ScheduleInput(new ScheduledInputEvent(released, definition.Name, false));
        _pressClearCycle = released + PressGapMilliseconds * CyclesPerMillisecond;
    }
}
