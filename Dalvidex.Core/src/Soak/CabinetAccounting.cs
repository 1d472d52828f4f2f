/*
 * Keeps soak-test books by sampling the cabinet's stake, credit and bank on each Tick and working
 * out games, winnings and cash in from how they change between samples. The first Tick with a
 * positive stake seeds the last-seen values and records baselines for the coin counters and audit
 * meters, so nothing before that moment is counted. Each coin taken opens a short window of
 * machine time in which a rise in credit counts as cash in. Capture joins the running totals with
 * the audit meters and coin counters, both raw and less the seed baselines. ClearSession makes the
 * next playable Tick seed again.
 */
using Dalvidex.Core.Soak;
using Dalvidex.Core.Devices;

namespace Dalvidex.Core.Soak;

/// <summary>
/// Keeps the books of a soak from what the cabinet shows. A game is a fall in credit of
/// exactly one stake. Winnings are the rises of the bank. Cash in is a rise in credit that
/// comes shortly after the coin acceptor takes a coin.
/// </summary>
public sealed class CabinetAccounting
{
    // Converts CPU cycles into milliseconds of machine time.
    private const long CyclesPerMillisecond = 40_000;

    // How long after an accepted coin a rise in credit still counts as cash in.
    private const long CoinCreditWindowMilliseconds = 2_000;

    private readonly Machine _machine;

    // The stake, credit and bank the cabinet shows.
    private readonly CabinetMeters _meters;

    // The ROM's own audit meters.
    private readonly RomAuditMeters _audit;

    private readonly bool _metersLocated;
    private readonly bool _moneyWordsKnown;

    private bool _seeded;
    private int _lastCredit;
    private int _lastBank;
    private long _coinsSeen;

    /// <summary>
    /// Set by any rise of the bank since the last counted game; it is read and cleared when the
    /// next game starts.
    /// </summary>
    private bool _bankRoseThisGame;
    /// <summary>
    /// Count of finished games in a row in which the bank never rose.
    /// </summary>
    private int _losingRun;

    // Where the audit meters stood when the soak began, so the session figures count only
    // what this run adds.
    private long _meterGamesBase;
    private long _meterTurnoverBase;
    private long _meterCashInBase;
    private long _meterWinningsBase;

    // The coin counters run on from before the soak, so a baseline is what turns them into
    // this run's figure.
    private long _coinsAcceptedBase;
    private long _coinsRefusedBase;
    private long _coinsDispensedBase;

    /// <summary>
    /// Sits far below any machine time, so nowMs &lt;= it is false and no rise in credit counts as
    /// cash in until a coin is taken.
    /// </summary>
    private long _coinCreditWindowEndsMs = long.MinValue / 2;

    public int GamesPlayed { get; private set; }
    public long StakedPence { get; private set; }
    public long WinningsPence { get; private set; }
    public long CashInPence { get; private set; }

    /// <summary>
    /// Reads 0 once the game in progress has paid anything; otherwise it gives the losing streak of
    /// finished games.
    /// </summary>
    public int CurrentLosingSpins => _bankRoseThisGame ? 0 : _losingRun;
    public int HighestLosingSpins { get; private set; }

    public bool Playable => _seeded;

    public CabinetAccounting(Machine machine)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _meters = new CabinetMeters(machine);
        _audit = new RomAuditMeters(machine.Bus);
        // Compares the loaded image's hash with one fixed value; only that image is reported as
        // having its meters located.
        _metersLocated = CabinetPrograms.Is(machine.ImageSha256, CabinetPrograms.PTP);
        // Only whether a meter map exists for the image is kept; both out values are discarded.
        _moneyWordsKnown = CabinetMeterMap.TryForImage(machine.ImageSha256, out _, out _);
    }

    /// <summary>Samples the cabinet's meters once and updates the books.</summary>
    public void Tick()
    {
        int stake = _meters.Stake;
        // A stake of zero or less stops the sample before anything is updated, so the next good
        // sample is compared with the last good one.
        if (stake <= 0)
            return;

        int credit = _meters.Credit;
        int bank = _meters.Bank;

        if (!_seeded)
        {
            // The first playable sample has nothing to compare against, so it sets baselines and
            // counts no game, winnings or cash in.
            Seed(credit, bank);
            return;
        }

        // Time comes from CPU cycles, not the wall clock: 80,000,000 cycles / 40,000 = 2,000 ms.
        long nowMs = _machine.Cpu.Cycles / CyclesPerMillisecond;
        // Coins are tracked before credit is checked, so a coin taken since the last sample can
        // open the window for this sample's rise.
        TrackCoins(nowMs);

        // Every rise of the bank counts in full and falls are ignored: 0→50 adds 50 pence, then
        // 50→0 adds nothing.
        if (bank > _lastBank)
        {
            WinningsPence += bank - _lastBank;
            _bankRoseThisGame = true;
        }

        // A coin taken at 1,000 ms sets the window end to 3,000; a credit rise of 100 at 2,500 ms
        // adds 100 to cash in, while the same rise at 3,200 ms adds nothing.
        if (credit > _lastCredit && nowMs <= _coinCreditWindowEndsMs)
        {
            CashInPence += credit - _lastCredit;
            // Closing the window means one coin backs at most one rise; another rise needs another
            // coin.
            _coinCreditWindowEndsMs = long.MinValue / 2;
        }

        // Only a fall of exactly one stake is a game: with a stake of 20, credit 100→80 counts,
        // but 100→60 or 100→90 does not.
        if (credit < _lastCredit && _lastCredit - credit == stake)
        {
            // This has to come before GamesPlayed++, because it uses GamesPlayed == 0 to spot the
            // first game, which has no game before it to judge.
            ResolvePreviousGame();
            GamesPlayed++;
            StakedPence += stake;
        }

        // Stored on every playable sample, so each comparison is with the sample just before it.
        _lastCredit = credit;
        _lastBank = bank;
    }

    public CabinetAccountingSnapshot Capture()
    {
        var acceptor = _machine.Bus.Mbar.CoinAcceptor;
        var hopper = _machine.Bus.Mbar.HopperA;

        // Coin and session figures are current counts less the seed baselines; until the first
        // seed those baselines are zero.
        return new CabinetAccountingSnapshot(
            Playable: _seeded,
            StakePence: _meters.Stake,
            CreditPence: _meters.Credit,
            BankPence: _meters.Bank,
            GamesPlayed: GamesPlayed,
            StakedPence: StakedPence,
            WinningsPence: WinningsPence,
            CashInPence: CashInPence,
            CurrentLosingSpins: CurrentLosingSpins,
            HighestLosingSpins: HighestLosingSpins,
            CoinsAccepted: acceptor.AcceptedInjectionCount - _coinsAcceptedBase,
            CoinsRefused: acceptor.RejectedInjectionCount - _coinsRefusedBase,
            CoinsDispensed: hopper.CoinsDispensed - _coinsDispensedBase,
            MeterGamesPlayed: _audit.GamesPlayed,
            MeterTurnoverPence: _audit.TurnoverPence,
            MeterCashInPence: _audit.CashInPence,
            MeterWinningsPence: _audit.WinningsPence,
            MeterFeatureStarted: _audit.FeatureStarted,
            SessionMeterGamesPlayed: _audit.GamesPlayed - _meterGamesBase,
            SessionMeterTurnoverPence: _audit.TurnoverPence - _meterTurnoverBase,
            SessionMeterCashInPence: _audit.CashInPence - _meterCashInBase,
            SessionMeterWinningsPence: _audit.WinningsPence - _meterWinningsBase,
            DeviceErrorLatched: _meters.DeviceErrorLatched,
            TargetPercent: _meters.TargetPercent,
            MetersLocated: _metersLocated,
            MoneyWordsKnown: _moneyWordsKnown);
    }

    /// <summary>
    /// The baselines are left as they are here; Seed overwrites them on the next playable Tick.
    /// </summary>
    public void ClearSession()
    {
        GamesPlayed = 0;
        StakedPence = 0;
        WinningsPence = 0;
        CashInPence = 0;
        HighestLosingSpins = 0;
        _losingRun = 0;
        _bankRoseThisGame = false;
        _coinCreditWindowEndsMs = long.MinValue / 2;
        _seeded = false;
    }

    private void Seed(int credit, int bank)
    {
        var acceptor = _machine.Bus.Mbar.CoinAcceptor;

        _lastCredit = credit;
        _lastBank = bank;
        // Starting from the current count means coins taken before the seed never open the cash-in
        // window.
        _coinsSeen = acceptor.AcceptedInjectionCount;
        _coinsAcceptedBase = acceptor.AcceptedInjectionCount;
        _coinsRefusedBase = acceptor.RejectedInjectionCount;
        _coinsDispensedBase = _machine.Bus.Mbar.HopperA.CoinsDispensed;

        // Read together with the coin counters, so every session figure starts at zero at
        // the same instant.
        _meterGamesBase = _audit.GamesPlayed;
        _meterTurnoverBase = _audit.TurnoverPence;
        _meterCashInBase = _audit.CashInPence;
        _meterWinningsBase = _audit.WinningsPence;

        _seeded = true;
    }

    private void TrackCoins(long nowMs)
    {
        long accepted = _machine.Bus.Mbar.CoinAcceptor.AcceptedInjectionCount;
        // An unchanged or lower count means no new coin, and the window stays as it was.
        if (accepted <= _coinsSeen)
            return;

        _coinsSeen = accepted;
        // Each new coin restarts the window from now, so coins in quick succession keep it open
        // until 2,000 ms after the latest.
        _coinCreditWindowEndsMs = nowMs + CoinCreditWindowMilliseconds;
    }

    private void ResolvePreviousGame()
    {
        // The first game has no game before it to judge; clearing the flag keeps earlier bank
        // rises out of the streaks.
        if (GamesPlayed == 0)
        {
            _bankRoseThisGame = false;
            return;
        }

        // Three games without a bank rise take the run through 1, 2 and 3 and the highest to 3; a
        // paying game then resets the run to 0.
        if (_bankRoseThisGame)
            _losingRun = 0;
        else
        {
            _losingRun++;
            if (_losingRun > HighestLosingSpins)
                HighestLosingSpins = _losingRun;
        }

        // Cleared so that bank rises from now on belong to the game that is starting.
        _bankRoseThisGame = false;
    }
}

/// <summary>
/// What the cabinet has done, measured - not asked.
/// </summary>
public sealed record CabinetAccountingSnapshot(
    bool Playable,
    int StakePence,
    int CreditPence,
    int BankPence,
    int GamesPlayed,
    long StakedPence,
    long WinningsPence,
    long CashInPence,
    int CurrentLosingSpins,
    int HighestLosingSpins,
    long CoinsAccepted,
    long CoinsRefused,
    long CoinsDispensed,
    long MeterGamesPlayed,
    long MeterTurnoverPence,
    long MeterCashInPence,
    long MeterWinningsPence,
    long MeterFeatureStarted,
    long SessionMeterGamesPlayed,
    long SessionMeterTurnoverPence,
    long SessionMeterCashInPence,
    long SessionMeterWinningsPence,
    bool DeviceErrorLatched,
    int? TargetPercent = null,
    bool MetersLocated = true,
    bool MoneyWordsKnown = true)
{
    /// <summary>Profit or loss to the player: winnings less stake.</summary>
    public long ProfitAndLossPence => WinningsPence - StakedPence;

    /// <summary>Winnings as a percentage of the stake; 0 before any stake, not NaN.</summary>
    public double PaidOutPercent => StakedPence != 0 ? WinningsPence * 100.0 / StakedPence : 0;

    /// <summary>
    /// How far the winnings fall short of the target percentage of the stake.
    /// </summary>
    public static long CalculateDriftPence(int targetPercent, long stakedPence, long winningsPence)
        => (stakedPence * targetPercent) / 100 - winningsPence;

    /// <summary>
    /// The books when nothing has been measured yet.
    /// </summary>
    public static CabinetAccountingSnapshot Empty { get; } = new(
        Playable: false, StakePence: 0, CreditPence: 0, BankPence: 0,
        GamesPlayed: 0, StakedPence: 0, WinningsPence: 0, CashInPence: 0,
        CurrentLosingSpins: 0, HighestLosingSpins: 0,
        CoinsAccepted: 0, CoinsRefused: 0, CoinsDispensed: 0,
        MeterGamesPlayed: 0, MeterTurnoverPence: 0, MeterCashInPence: 0, MeterWinningsPence: 0,
        SessionMeterGamesPlayed: 0, SessionMeterTurnoverPence: 0, SessionMeterCashInPence: 0,
        SessionMeterWinningsPence: 0, MeterFeatureStarted: 0, DeviceErrorLatched: false,
        MoneyWordsKnown: false);
}
