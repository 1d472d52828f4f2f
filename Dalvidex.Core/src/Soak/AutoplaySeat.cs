/*
 * Pairs one machine with a CabinetAutoplay driver and its CabinetMeters. Each Tick, while the
 * meters show a stake above zero, the driver acts first. The seat then tops up credit by injecting
 * £1 coins through the coin acceptor until credit covers three stakes. Coin attempts are spaced by
 * the CPU cycle count, so pacing follows emulated time, not wall-clock time.
 */
namespace Dalvidex.Core.Soak;

/// <summary>
/// One seat of a soak machine set: a machine, the cabinet autoplay driving it, and its meters.
///
/// Coin enters the cabinet through its validator, so everything downstream of the coin acceptance
/// event exercises exactly the path a player's coin takes.
/// </summary>
public sealed class AutoplaySeat
{
    /// <summary>
    /// Converts the coin interval into cycles: 400 ms × 40,000 = 16,000,000 cycles between coins.
    /// </summary>
    private const long CyclesPerMillisecond = 40_000;
    private const int CoinPence = 100; // £1
    /// <summary>
    /// For example, with a 50p stake a coin is fed while credit is below 150p.
    /// </summary>
    private const int CreditTargetGames = 3;
    private const long CoinIntervalMilliseconds = 400;

    /// <summary>
    /// CPU cycle count before which no coin is fed; it starts at 0, so the first check may feed at
    /// once.
    /// </summary>
    private long _nextCoinCycle;

    public AutoplaySeat(int board, Machine machine)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(board);
        ArgumentNullException.ThrowIfNull(machine);

        Board = board;
        Machine = machine;
        // The driver is sized by the reel count and given strip data chosen by the ROM image hash.
        Driver = new CabinetAutoplay(
            machine.Bus.Fpga.Reels.Count,
            SoakReelStripCatalog.ForImage(machine.ImageSha256));
        Meters = new CabinetMeters(machine);
    }

    /// <summary>The cabinet's board number.</summary>
    public int Board { get; }

    /// <summary>The emulated cabinet.</summary>
    public Machine Machine { get; }

    /// <summary>The button presser behind the glass.</summary>
    public CabinetAutoplay Driver { get; }

    /// <summary>The cabinet's named meters.</summary>
    public CabinetMeters Meters { get; }

    /// <summary>Coins fed to this seat's validator so far.</summary>
    public long CoinsFed { get; private set; }

    /// <summary>
    /// Trading when the cabinet holds a stake. A cabinet that advertises no stake holds none.
    /// </summary>
    public bool Trading => Meters.Stake > 0;

    /// <summary>
    /// Advances this seat by one chunk while it is trading: let the driver press, then feed the
    /// cabinet any due coin.
    /// </summary>
    public void Tick()
    {
        if (!Trading)
        {
            return;
        }

        Driver.Tick(Machine, Meters);
        KeepInFunds();
    }

    /// <summary>
    /// Drops a coin through the cabinet's validator when the stake is no longer covered, capped by
    /// interval so a machine rejecting the coin is not flooded with attempts.
    /// </summary>
    private void KeepInFunds()
    {
        if (Machine.Cpu.Cycles < _nextCoinCycle)
        {
            return;
        }

        int stake = Meters.Stake;
        if (stake <= 0 || Meters.Credit >= stake * CreditTargetGames)
        {
            return;
        }

        Dalvidex.Core.Devices.CcTalkCoinAcceptor validator = Machine.Bus.Mbar.CoinAcceptor;
        bool accepted = validator.IsChannelAccepting(validator.ChannelFor(CoinPence));
        // A refused channel leaves _nextCoinCycle unchanged, so the check repeats on the next
        // tick.
        if (!accepted)
        {
            return;
        }

        validator.InjectCoinWorth(CoinPence, 1);
        CoinsFed++;
        // The interval starts only after a coin has been injected.
        _nextCoinCycle = Machine.Cpu.Cycles + (CoinIntervalMilliseconds * CyclesPerMillisecond);
    }
}
