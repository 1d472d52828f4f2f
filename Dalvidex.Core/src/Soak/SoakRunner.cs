/*
 * Drives an emulated cabinet through boot and then through a requested number of games, one
 * millisecond of cabinet time per step, and reports what went wrong. Run first calls
 * RunUntilPlayable. It then loops: StepOneMillisecond advances the machine or the linked cabinet,
 * the autoplayer ticks, CheckMoney decides from the credit meter whether a game was staked, and
 * CheckHealth and the stall tests look for dead or frozen states. Findings build up through Add,
 * which keeps one per kind and lets any fatal one end the loop. Findings, settled games and the
 * playable flag stay on the instance, so a second Run on the same runner starts from them.
 */
using Dalvidex.Core.Cpu;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Reels;
using DalvidexMachine = Dalvidex.Core.Machine;

namespace Dalvidex.Core.Soak;

/// <summary>
/// Plays the machine like a player and reports whether that broke.
///
/// One millisecond of cabinet time is stepped, then the things a person would notice are
/// checked: whether the machine stopped making progress, whether credit fell by anything
/// other than the stake, whether a reel settled on a different strip index from the one the
/// ROM is evaluating, and whether the ColdFire halted or met an instruction it cannot run.
///
/// Every finding is written down with the cabinet time it happened at. Only the first
/// finding of each kind is kept, and a fatal finding ends the run.
/// </summary>
public sealed class SoakRunner
{
    // 20 MHz against 0.5 ms ticks: 40,000 cycles to a millisecond.
    private const long CyclesPerMillisecond = 40_000;

    /// <summary>
    /// The instance properties below have their own literal initialisers and do not read these
    /// public constants.
    /// </summary>
    public const long DefaultBootTimeoutMilliseconds = 180_000;

    public const long DefaultStallMilliseconds = 30_000;

    /// <summary>
    /// Games counted closer together than this many milliseconds raise a non-fatal cycle-too-short
    /// finding.
    /// </summary>
    private const long ImplausibleCycleMilliseconds = 1_000;

    /// <summary>
    /// Coins are fed while credit is below this many stakes, so with a 100p stake, feeding stops at
    /// 300p.
    /// </summary>
    private const int CreditTargetGames = 3;

    /// <summary>
    /// Coin value used to pick the acceptor channel when the constructor is given no channel.
    /// </summary>
    private const int DefaultCoinPence = 100;

    /// <summary>
    /// At least this much cabinet time passes between injected coins, so at most one coin goes in
    /// per 400 steps.
    /// </summary>
    private const long CoinIntervalMilliseconds = 400;

    /// <summary>
    /// How long no game may start, while the cabinet is also quiet, before the run counts
    /// as stalled.
    /// </summary>
    public long StallMilliseconds { get; init; } = 30_000;

    /// <summary>
    /// How long no game may start at all, however active the cabinet is, before the run
    /// counts as stalled. It is deliberately looser than <see cref="StallMilliseconds"/>:
    /// a cabinet that is visibly busy gets longer to finish, but a game that never comes is
    /// still a freeze.
    /// </summary>
    public long NoProgressCeilingMilliseconds { get; init; } = 150_000;

    /// <summary>
    /// How long boot may take before the run declares the machine unplayable. The gate waits
    /// for homed reels, the acceptor asking for money and a stake, so this only fires when
    /// those never come true.
    /// </summary>
    public long BootTimeoutMilliseconds { get; init; } = 180_000;

    /// <summary>Whether the autoplayer takes the holds and nudges the machine offers.</summary>
    public bool TakeOffers { get; init; } = true;

    /// <summary>
    /// Every meter and ROM reader below is built in the constructor from this machine or its bus.
    /// </summary>
    private readonly DalvidexMachine _machine;
    private readonly CabinetMeters _meters;
    private readonly RomAuditMeters _audit;
    private readonly RomReelState _romReels;
    private readonly RomPrizeState _romPrizes;
    private readonly CabinetAccounting _accounting;
    private readonly ReelStripCatalog? _reelCatalog;
    /// <summary>
    /// The reels used by the boot homing gate and the end-of-run homing finding, after the
    /// catalogue filter in the constructor.
    /// </summary>
    private readonly IReadOnlyList<ReelMechanism> _activeReels;
    /// <summary>
    /// Holds at most one entry per finding kind, which Add enforces.
    /// </summary>
    private readonly List<SoakFinding> _findings = [];
    private readonly List<SettledGame> _settledGames = [];
    private readonly byte _coinChannel;
    /// <summary>
    /// The sum of bank rises seen by CheckMoney since the last counted stake. It is copied into the
    /// settled-game record and reset whenever a stake is counted.
    /// </summary>
    private int _bankedInGame;
    /// <summary>
    /// Set only when the boot gate opens. It stays false after a boot timeout, a halt or a
    /// cancellation.
    /// </summary>
    private bool _becamePlayable;

    public SoakRunner(DalvidexMachine machine, byte? coinChannel = null, ReelStripCatalog? reelCatalog = null)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _meters = new CabinetMeters(machine);
        _audit = new RomAuditMeters(machine.Bus);
        // Every later use reads _romReels through ?. and == true. A null here therefore yields
        // empty symbol-index and step-position lists and skips the desync check.
        _romReels = RomReelState.ForImage(machine.Bus, machine.ImageSha256);
        _romPrizes = new RomPrizeState(machine.Bus);
        _accounting = new CabinetAccounting(machine);
        // Without an explicit channel, the acceptor supplies the channel for a 100p coin.
        _coinChannel = coinChannel ?? machine.Bus.Mbar.CoinAcceptor.ChannelFor(DefaultCoinPence);
        // An explicit catalogue takes priority; otherwise one is looked up by the ROM image hash.
        // A null result disables both the reel filter below and the reel-display check.
        _reelCatalog = reelCatalog ?? SoakReelStripCatalog.ForImage(machine.ImageSha256);

        // Reels the catalogue gives no strip take no part in the boot and homing checks.
        _activeReels = _reelCatalog is null
            ? machine.Bus.Fpga.Reels
            : machine.Bus.Fpga.Reels
                .Where(reel => _reelCatalog.TryGetReel(reel.Index, out _))
                .ToArray();
    }

    /// <summary>The index the run will actually credit coins against.</summary>
    public byte CoinChannel => _coinChannel;

    /// <summary>
    /// Called after each game with how many games have been played and how many were asked
    /// for, so a long run can say something while it is going. Null means the caller does
    /// not want reporting.
    /// </summary>
    public Action<int, int>? Progress { get; init; }

    /// <summary>
    /// Checked between steps; the run stops rather than carrying on when it returns true.
    /// Null never cancels.
    /// </summary>
    public Func<bool>? CancellationRequested { get; init; }

    /// <summary>
    /// When set, the run drives the main cabinet through its own link instead of advancing
    /// the machine itself, so the link port gets serviced.
    /// </summary>
    public LinkedCabinet? Cabinet { get; init; }

    /// <summary>
    /// Called once per millisecond of cabinet time, after the machine has been stepped, both
    /// during boot and during play. Null means the companion is not running.
    /// </summary>
    public Action<long>? Companion { get; init; }

    /// <summary>
    /// Play the machine for at least <paramref name="games"/> games, or until something
    /// stops it.
    /// </summary>
    public SoakResult Run(int games)
    {
        // A count of zero or less throws before any boot stepping happens.
        if (games <= 0) throw new ArgumentOutOfRangeException(nameof(games));

        // A fatal boot finding keeps the play loop from running at all. After a cancellation
        // during boot, the loop's first check breaks out again, and Add drops the duplicate
        // cancelled finding.
        var bootMilliseconds = RunUntilPlayable();
        // The autoplayer is sized by every reel on the bus, not just the active ones. Holds and
        // nudges both follow TakeOffers.
        var player = new CabinetAutoplay(_machine.Bus.Fpga.Reels.Count, _reelCatalog)
        {
            TakeHolds = TakeOffers,
            TakeNudges = TakeOffers,
        };

        // The stake is read once and used for every game. CheckMoney counts a game only when
        // credit falls by exactly this value, and Staked multiplies it by the games played.
        var stake = _meters.Stake;
        var lastCredit = _meters.Credit;
        var lastBank = _meters.Bank;
        var won = 0;
        var gamesPlayed = 0;
        var cycles = new List<long>();
        // Zero means no game has been counted yet, so the first counted game records no cycle
        // time.
        long lastStart = 0;
        // The stall clock starts at the end of boot, not at zero.
        var progressAt = Milliseconds;
        // Zero makes the first coin due at once.
        long coinDueAt = 0;

        // Where the reels stood when the autoplayer saw the game finish, kept until the
        // money shows the game was settled.
        var settlePending = false;
        (int, int, int) settledAt = default;
        // Baseline for the ROM winnings audit, so each settled record holds only what was added
        // since the previous stake.
        var lastWinnings = _audit.WinningsPence;

        // Ends on reaching the requested count or on the first fatal finding, including one
        // recorded during boot.
        while (gamesPlayed < games && !_findings.Any(static finding => finding.Fatal))
        {
            if (CancellationRequested?.Invoke() == true)
            {
                Add("cancelled", $"the run was abandoned after {gamesPlayed} of {games} games", fatal: false);
                break;
            }
            // Within one tick the machine advances first, then the companion and the accounting
            // see the new state, and only after that does the autoplayer act on it.
            StepOneMillisecond();
            Companion?.Invoke(Milliseconds);
            _accounting.Tick();
            var now = Milliseconds;

            // The end of a game is detected as the autoplayer's in-progress flag going from true
            // to false across its Tick.
            var gameWasInProgress = player.GameInProgress;
            player.Tick(_machine, _meters);
            if (gameWasInProgress && !player.GameInProgress)
            {
                var reels = _machine.Bus.Fpga.Reels;
                // Positions of reels 0, 1 and 2 are captured at that moment. They wait until
                // CheckMoney next sees a stake, and only then is the game's record written.
                settledAt = (reels[0].Position, reels[1].Position, reels[2].Position);
                settlePending = true;
            }

            // True only when credit fell by exactly one stake in this step, which is the sole
            // event that counts a game.
            if (CheckMoney(now, stake, ref lastCredit, ref lastBank, ref won))
            {
                var winnings = _audit.WinningsPence;
                // Bank rise accumulated since the previous stake, read here before the reset
                // below.
                var banked = _bankedInGame;
                if (settlePending)
                {
                    // Each list holds either three ROM values or nothing, when there is no ROM
                    // reel state or its addresses are unknown.
                    IReadOnlyList<int> symbolIndices = _romReels?.HasSymbolIndexAddresses == true
                        ? [_romReels.SymbolIndex(0), _romReels.SymbolIndex(1), _romReels.SymbolIndex(2)]
                        : [];
                    IReadOnlyList<int> stepPositions = _romReels?.HasStepPositionAddresses == true
                        ? [_romReels.StepPosition(0), _romReels.StepPosition(1), _romReels.StepPosition(2)]
                        : [];
                    // The record pairs the reel positions from the game end with the money and ROM
                    // prize state read at the following stake. For example, winnings of 1,250 then
                    // 1,450 record 200.
                    _settledGames.Add(new SettledGame(
                        settledAt.Item1,
                        settledAt.Item2,
                        settledAt.Item3,
                        (int)(winnings - lastWinnings),
                        banked,
                        symbolIndices,
                        stepPositions,
                        _romPrizes.PrizeRecord,
                        _romPrizes.VariantIndex,
                        _romPrizes.StakeIndex));
                    settlePending = false;
                    // The comparison runs after the record is added, so a desync still leaves the
                    // game in the list.
                    CheckReelDisplay(settledAt, now);
                }

                // Reset on every counted stake, even when no record was pending, so bank rises
                // before the first settled game are discarded.
                _bankedInGame = 0;
                lastWinnings = winnings;
                gamesPlayed++;
                // Cycle time is measured from stake to stake: stakes at 12,000 ms and 17,500 ms
                // give 5,500 ms. Anything under 1,000 ms adds the finding, and only the first one
                // is kept.
                if (lastStart > 0)
                {
                    var cycle = now - lastStart;
                    cycles.Add(cycle);
                    if (cycle < ImplausibleCycleMilliseconds)
                    {
                        Add(
                            "cycle-too-short",
                            $"game {gamesPlayed} started {cycle} ms after the previous one, below the {ImplausibleCycleMilliseconds} ms floor",
                            fatal: false);
                    }
                }
                lastStart = now;
                // Progress resets both this stall clock and the autoplayer's per-progress counters
                // that the stall report reads.
                progressAt = now;
                player.MarkProgress();
                Progress?.Invoke(gamesPlayed, games);
            }

            // Keep enough credit for a few games, one coin at a time, while the acceptor
            // will take it.
            if (now >= coinDueAt
                && _meters.Credit < stake * CreditTargetGames
                && _machine.Bus.Mbar.CoinAcceptor.IsChannelAccepting(_coinChannel))
            {
                // One coin per injection on the chosen channel. The next coin is not due for
                // CoinIntervalMilliseconds, even if credit is still short.
                _machine.Bus.Mbar.CoinAcceptor.InjectCoin(_coinChannel, 1);
                coinDueAt = now + CoinIntervalMilliseconds;
            }

            // Runs every step after play and coins, so a halt in this step is stamped with this
            // step's time.
            CheckHealth(now);

            // Two tests apply. The quiet stall needs both no game and a quiet autoplayer for over
            // StallMilliseconds, while the ceiling stall needs only no game past
            // NoProgressCeilingMilliseconds. With the defaults that is 30,000 ms when quiet and
            // 150,000 ms when active.
            var sinceProgress = now - progressAt;
            var quietStall = sinceProgress > StallMilliseconds && player.QuietMilliseconds > StallMilliseconds;
            var ceilingStall = sinceProgress > NoProgressCeilingMilliseconds;
            if (quietStall | ceilingStall)
            {
                // The stall is fatal, so the loop ends after this step. The non-fatal entries that
                // follow are a snapshot of the cabinet at that moment.
                Add(
                    "stall",
                    $"no game started for {sinceProgress:N0} ms with credit {_meters.Credit}p against a {stake}p stake; "
                        + (quietStall
                            ? $"the cabinet has been quiet for {player.QuietMilliseconds:N0} ms"
                            : $"the cabinet is still active but has passed the {NoProgressCeilingMilliseconds:N0} ms ceiling")
                        + $"; {gamesPlayed} of {games} games played",
                    fatal: true);
                Add("stall-readout", $"the display read \"{_machine.Bus.Fpga.Display.Text}\"", fatal: false);
                Add("stall-money", $"credit {_meters.Credit}p, bank {_meters.Bank}p, stake {_meters.Stake}p", fatal: false);

                // Lit named lamps are sorted case-insensitively so the text reads the same from
                // run to run.
                var litLamps = _machine.Bus.Fpga.SnapshotNamedLamps()
                    .Where(static lamp => lamp.Value)
                    .Select(static lamp => lamp.Key)
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                Add(
                    "stall-lamps",
                    litLamps.Length == 0
                        ? "no named lamp was lit"
                        : $"{litLamps.Length} lamp(s) lit: {string.Join(", ", litLamps)}",
                    fatal: false);
                Add("stall-driver", "the driver's last tick ended: " + player.LastTickExit, fatal: false);

                // Autoplayer tick-exit reasons since the last game, most frequent first, formatted
                // like "1,234x name".
                var exits = player.TickExitsSinceProgress
                    .OrderByDescending(static exit => exit.Value)
                    .Select(static exit => $"{exit.Value:N0}x {exit.Key}");
                Add(
                    "stall-gates",
                    $"{player.TicksSinceProgress:N0} ticks since the last game, by exit: " + string.Join("; ", exits),
                    fatal: false);

                // The list holds (milliseconds, bank) pairs. The text reports the first and last
                // change and the widest gap, taken from LongestQuietStretch.
                var bankChanges = player.BankChangesSinceProgress;
                var bankText = bankChanges.Count == 0
                    ? "the bank word did not change once"
                    : $"the bank word changed {bankChanges.Count:N0} time(s), from {bankChanges[0].Item2}p at {bankChanges[0].Item1:N0} ms " +
                      $"to {bankChanges[bankChanges.Count - 1].Item2}p at {bankChanges[bankChanges.Count - 1].Item1:N0} ms, " +
                      $"longest gap {LongestQuietStretch(bankChanges):N0} ms";
                Add(
                    "stall-bank",
                    $"{player.BankSettledTicksSinceProgress:N0} of {player.TicksSinceProgress:N0} ticks judged the bank settled; " + bankText,
                    fatal: false);

                // A deferred query that Any and string.Join each enumerate separately.
                var restarts = player.QuietBlockedBySinceProgress
                    .OrderByDescending(static entry => entry.Value)
                    .Select(static entry => $"{entry.Value:N0}x {entry.Key}");
                Add(
                    "stall-quiet",
                    $"longest quiet stretch {player.LongestQuietMillisecondsSinceProgress:N0} ms " +
                        $"against the {15_000:N0} ms the collect needs; the dwell was last restarted by: " +
                        (restarts.Any() ? string.Join("; ", restarts) : "nothing, no bank stood"),
                    fatal: false);
            }
        }

        // Homing is rechecked over active reels only. The finding is added when some driven reel
        // is not homed, and nothing is reported when no reel is driven.
        var driven = CabinetBootGate.DrivenReelCount(_activeReels);
        var homed = CabinetBootGate.HomedReelCount(_activeReels);
        var neverAccepted = driven > 0 && homed != driven;
        if (neverAccepted)
        {
            Add(
                "reels-unhomed",
                $"{homed} of {driven} driven reels homed",
                fatal: false);
        }

        var acceptor = _machine.Bus.Mbar.CoinAcceptor;
        // Staked equals games times the boot-time stake, because a fall of exactly that stake is
        // the only way a game is counted.
        return new SoakResult
        {
            GamesRequested = games,
            GamesPlayed = gamesPlayed,
            Milliseconds = Milliseconds,
            BootMilliseconds = bootMilliseconds,
            BecamePlayable = _becamePlayable,
            Staked = gamesPlayed * stake,
            Won = won,
            CoinsAccepted = (int)acceptor.AcceptedInjectionCount,
            CoinsRefused = (int)acceptor.RejectedInjectionCount,
            CoinsDispensed = (int)_machine.Bus.Mbar.HopperA.CoinsDispensed,
            EverAcceptingChannels = acceptor.EverAcceptingChannels,
            OfferedChannel = _coinChannel,
            StartPresses = player.StartPresses,
            NudgePresses = player.NudgePresses,
            HoldPresses = player.HoldPresses,
            HoldsConfirmed = player.HoldsConfirmed,
            HoldRetries = player.HoldRetries,
            HoldsAbandoned = player.HoldsAbandoned,
            HoldOffersAbandonedOnMovement = player.HoldOffersAbandonedOnMovement,
            OfferSignalDisagreements = player.OfferSignalDisagreements,

            HoldWinPresses = player.HoldWinPresses,
            HoldPairPresses = player.HoldPairPresses,
            HoldSinglePresses = player.HoldSinglePresses,
            HoldOffersDeclined = player.HoldOffersDeclined,

            CollectPresses = player.CollectPresses,
            CycleMilliseconds = cycles,
            Accounting = _accounting.Capture(),
            Findings = _findings,

            ReelDisplayBandsKnown = _reelCatalog is not null,

            // The indices can only be trusted if the symbol-index addresses were known.
            ReelDisplayIndexAddressesKnown = _romReels?.HasSymbolIndexAddresses == true,
        };
    }

    /// <summary>The games that settled during the run, in the order they settled.</summary>
    public IReadOnlyList<SettledGame> SettledGames => _settledGames;

    /// <summary>
    /// Cabinet time comes from CPU cycles: 120,000,000 cycles is 3,000 ms, and integer division
    /// drops partial milliseconds.
    /// </summary>
    private long Milliseconds => _machine.Cpu.Cycles / CyclesPerMillisecond;

    private void StepOneMillisecond()
    {
        // A linked cabinet is stepped through its link so the link port is serviced.
        var cabinet = Cabinet;
        // With a linked cabinet, stepping is delegated entirely and the halt check below does not
        // apply.
        if (cabinet is not null)
        {
            cabinet.Run(CyclesPerMillisecond);
            return;
        }

        // The loop steps until at least one millisecond of cycles has passed. An instruction can
        // overshoot the boundary, and the excess carries into the next slice. A halt ends the
        // slice early, and the callers' halt checks stop them spinning on a clock that no longer
        // advances.
        var sliceStart = _machine.Cpu.Cycles;
        while (_machine.Cpu.Cycles < sliceStart + CyclesPerMillisecond
               && !_machine.Cpu.HaltDiagnostic)
        {
            _machine.Step();
        }
    }

    /// <summary>
    /// Returns the cabinet time at which boot ended, whether it succeeded, timed out, halted or was
    /// cancelled. Only success sets _becamePlayable.
    /// </summary>
    private long RunUntilPlayable()
    {
        // The boot gate waits for homed reels, the coin acceptor having been asked to accept
        // money and a stake, rather than for a credit count.
        while (Milliseconds < BootTimeoutMilliseconds)
        {
            if (CancellationRequested?.Invoke() == true)
            {
                Add("cancelled", $"the run was abandoned during boot, at {Milliseconds:N0} ms", fatal: false);
                return Milliseconds;
            }
            StepOneMillisecond();
            Companion?.Invoke(Milliseconds);

            // A halted ColdFire is not "boot is slow" - it is dead, and the boot-timeout finding
            // would misattribute it, so boot stops here rather than waiting for the timeout.
            if (_machine.Cpu.HaltDiagnostic)
            {
                Add("halted", $"the ColdFire halted at PC 0x{_machine.Cpu.PC:X8}", fatal: true);
                return Milliseconds;
            }

            // All four conditions must hold in the same step: active reels homed, a nonzero byte
            // at that bus address, at least one acceptor request, and a nonzero stake meter.
            if (CabinetBootGate.ReelsHomed(_activeReels)
                && _machine.Bus.ReadByte(0x1000_00B1) != 0
                && _machine.Bus.Mbar.CoinAcceptor.ValidRequestCount > 0
                && _meters.Stake > 0)
            {
                _becamePlayable = true;
                return Milliseconds;
            }
        }

        // Reached only when the timeout passes without the gate opening.
        Add(
            "boot-timeout",
            $"the machine was not playable within {BootTimeoutMilliseconds} ms, so it was never " +
                "offered a coin or pressed at",
            fatal: true);
        return Milliseconds;
    }

    /// <summary>
    /// Converts each recorded reel step to the strip index the catalogue puts on the payline. It
    /// then compares that with the ROM's symbol index as read now, at the following stake.
    /// </summary>
    private void CheckReelDisplay(
        (int one, int two, int three) settledAt, long nowMs)
    {
        // Only comparable when there is a strip catalogue and the ROM's symbol-index
        // addresses are known.
        if (_reelCatalog is null || !(_romReels?.HasSymbolIndexAddresses == true)) return;

        var stops = new[] { settledAt.one, settledAt.two, settledAt.three };
        for (var index = 0; index < stops.Length; index++)
        {
            var reel = _machine.Bus.Fpga.Reels[index];
            // PaylineIndex takes the step, the reel's symbol count and its steps per symbol. Any
            // mismatch is fatal, but only the first reel to mismatch is recorded, since later ones
            // share its kind.
            var shown = ReelStripCatalog.PaylineIndex(stops[index], reel.SymbolCount, reel.StepsPerSymbol);
            var actual = _romReels?.SymbolIndex(index) ?? -1;
            if (shown != actual)
            {
                Add(
                    "reel-display-desync",
                    $"reel {index} settled at step {stops[index]}, which draws strip index {shown}, " +
                    $"but the ROM is evaluating index {actual} at {nowMs} ms",
                    fatal: true);
            }
        }
    }

    /// <summary>
    /// Records any sign that the processor or the cabinet's devices stopped running the game.
    /// </summary>
    private void CheckHealth(long nowMs) {
        // Every check runs each step, but Add keeps only the first finding of each kind, so
        // repeated detections add nothing.
        if (_machine.Cpu.HaltDiagnostic) {
            Add("halted", $"the ColdFire halted at PC 0x{_machine.Cpu.PC:X8}", fatal: true);
        }
        if (_machine.AddressErrorPc is { } addressErrorPc) {
            Add("address-error", $"odd instruction fetch at 0x{addressErrorPc:X8}", fatal: true);
        }
        if (_machine.Cpu.UnknownOpcodes.Count != 0) {
            // Only the first entry of each opcode collection is named in the finding.
            var opcode = _machine.Cpu.UnknownOpcodes.First();
            Add("unknown-opcode", $"0x{opcode.Opcode:X4} at 0x{opcode.FirstPc:X8} ({opcode.Mnemonic})", fatal: true);
        }
        if (_machine.Cpu.UnimplementedOpcodes.Count != 0) {
            var opcode = _machine.Cpu.UnimplementedOpcodes.First();
            Add("unimplemented-opcode", $"0x{opcode.Opcode:X4} at 0x{opcode.FirstPc:X8} ({opcode.Mnemonic})", fatal: true);
        }
        // The step time appears in the detail text as well as in the finding's own timestamp.
        if (_meters.DeviceErrorLatched) {
            Add("device-error", $"device-error byte latched at {nowMs} ms", fatal: true);
        }
    }

    /// <summary>
    /// Checks money behaves defensibly. Credit normally only falls by the stake on a
    /// started game; any other fall is recorded. A rising bank is counted as won.
    /// Returns whether a game was staked since the last check.
    /// </summary>
    private bool CheckMoney(long nowMs, int stake, ref int lastCredit, ref int lastBank, ref int won)
    {
        // Rising credit, as from coins, is never judged; only falls are.
        var stepped = false;
        var credit = _meters.Credit;

        // Negative credit is fatal, but the fall comparison below still runs in the same call.
        if (credit < 0) {
            Add("credit-negative", $"credit fell to {credit}p", fatal: true);
        }

        // A fall of exactly one stake counts as a game: with credit going from 300 to 200 and a
        // 100p stake, stepped is true. A fall of 150 is recorded as unexpected and counts no game.
        if (credit < lastCredit) {
            var fell = lastCredit - credit;
            if (fell == stake) {
                stepped = true;
            } else {
                Add(
                    "unexpected-credit-decrease",
                    $"credit fell by {fell}p at {nowMs} ms against a {stake}p stake",
                    fatal: false);
            }
        }

        var bank = _meters.Bank;
        // Only bank rises are added to won and to the per-game total; a fall adds nothing.
        if (bank > lastBank) {
            won += bank - lastBank;
            _bankedInGame += bank - lastBank;
        }

        // The last values update on every call, so each rise or fall is judged once, against the
        // previous step.
        lastCredit = credit;
        lastBank = bank;
        return stepped;
    }

    private void Add(string kind, string detail, bool fatal)
    {
        // A kind already present, fatal or not, blocks every later finding of that kind even when
        // its detail differs. The time comes from Milliseconds at the call.
        if (_findings.Any(finding => finding.Kind == kind)) return;
        _findings.Add(new SoakFinding(kind, detail, Milliseconds, fatal));
    }

    /// <summary>
    /// The longest gap between two consecutive bank changes, in milliseconds.
    /// </summary>
    internal static long LongestQuietStretch(IReadOnlyList<(long Milliseconds, int Bank)> changes)
    {
        // Returns 0 for fewer than two changes. For changes at 1,000, 4,000 and 4,500 ms it
        // returns 3,000.
        var longest = 0L;
        for (var index = 1; index < changes.Count; index++)
        {
            longest = Math.Max(longest, changes[index].Milliseconds - changes[index - 1].Milliseconds);
        }
        return longest;
    }
}
