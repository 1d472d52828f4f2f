/*
 * The figures of several boards added together, for the top box of a linked cabinet: games,
 * stakes, winnings, cash in and coins paid out, with the player's profit or loss derived.
 */
using Dalvidex.Core.Soak;

namespace Dalvidex.WinUI;

/// <summary>
/// Totals taken across the stations of a linked cabinet.
/// </summary>
public sealed record CabinetAggregateSnapshot(
    long GamesPlayed,
    long StakedPence,
    long WinningsPence,
    long CashInPence,
    long CoinsDispensed)
{
    /// <summary>Nothing counted: a single cabinet, or no station yet.</summary>
    public static CabinetAggregateSnapshot Empty { get; } = new(0, 0, 0, 0, 0);

    /// <summary>Profit or loss to the players: winnings less stake.</summary>
    public long ProfitAndLossPence => WinningsPence - StakedPence;

    /// <summary>Adds up the boards' session figures.</summary>
    public static CabinetAggregateSnapshot Sum(IEnumerable<CabinetAccountingSnapshot> boards)
    {
        ArgumentNullException.ThrowIfNull(boards);
        long games = 0, staked = 0, winnings = 0, cashIn = 0, dispensed = 0;
        foreach (CabinetAccountingSnapshot board in boards)
        {
            games += board.GamesPlayed;
            staked += board.StakedPence;
            winnings += board.WinningsPence;
            cashIn += board.CashInPence;
            dispensed += board.CoinsDispensed;
        }

        return new CabinetAggregateSnapshot(games, staked, winnings, cashIn, dispensed);
    }
}
