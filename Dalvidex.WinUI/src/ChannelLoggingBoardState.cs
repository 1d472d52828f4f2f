/*
 * The baselines the engine host keeps per board so that each log channel writes only what changed
 * since its last pass: game money, ccTalk exchange totals, reel motion, device error captures and
 * the autoplay driver's counters. The counters are fields because the host advances them by ref.
 */
namespace Dalvidex.WinUI;

/// <summary>
/// One board's last-seen values for the Game, CcTalk, Reels, Errors and Autoplay log channels.
/// Rebuilt at every power-up.
/// </summary>
internal sealed class ChannelLoggingBoardState
{
    // Game channel: seeded once the board is playable.
    public bool GameSeeded;
    public int GamesPlayed;
    public int CreditPence;
    public int BankPence;
    public long WinningsPence;

    // CcTalk channel: the devices' running exchange totals.
    public long ValidatorExchangeCount;
    public long HopperExchangeCount;

    // Reels channel: one slot per reel, sized at power-up.
    public long[] ReelStepCounts = [];
    public long[] ReelLastMoveCycles = [];
    public bool[] ReelMoving = [];
    public int[] ReelPositions = [];

    // Errors channel: captures already logged.
    public int DeviceErrorCount;

    // Autoplay channel: the driver's counters.
    public int StartPresses;
    public int NudgePresses;
    public int NudgeWinPresses;
    public int NudgePartialPresses;
    public int NudgeUnaimedPresses;
    public int HoldOffersTaken;
    public int HoldOffersDeclined;
    public int HoldPresses;
    public int HoldsConfirmed;
    public int HoldRetries;
    public int HoldsAbandoned;
    public int HoldOffersAbandonedOnMovement;
    public int CollectPresses;
    public long CoinsFed;
}
