/*
 * One linked station's slice of a CabinetSnapshot: its reels, lamps, inputs, VFD text, coin
 * counters, video and accounting, keyed by its board number.
 */
using Dalvidex.Core.Devices;
using Dalvidex.Core.Soak;

namespace Dalvidex.WinUI;

/// <summary>
/// A station board as the engine host last saw it.
/// </summary>
/// <param name="Board">The station's board number.</param>
/// <param name="Reels">Every reel of the board.</param>
/// <param name="HomedReelCount">Reels that finished homing.</param>
/// <param name="LampMatrix">The decoded lamp rows.</param>
/// <param name="NamedLamps">Every catalogued lamp, lit or not, by name.</param>
/// <param name="InputStates">Every catalogued input, down or not, by name.</param>
/// <param name="VfdText">The text the board's VFD shows.</param>
/// <param name="CoinsAccepted">Coins the board's acceptor took.</param>
/// <param name="CoinsRejected">Coins the board's acceptor refused.</param>
/// <param name="CoinsDispensed">Coins the board's hopper paid out.</param>
public sealed record BoardSnapshot(
    int Board,
    IReadOnlyList<ReelSnapshot> Reels,
    int HomedReelCount,
    IReadOnlyList<uint> LampMatrix,
    IReadOnlyDictionary<string, bool> NamedLamps,
    IReadOnlyDictionary<string, bool> InputStates,
    string VfdText,
    long CoinsAccepted,
    long CoinsRejected,
    long CoinsDispensed)
{
    /// <summary>The board's lamp alias table.</summary>
    public CabinetLampAliases? LampAliases { get; init; }

    /// <summary>The board's LED digits, first to last; null when it carries no such device.</summary>
    public IReadOnlyList<string>? LedDigits { get; init; }

    /// <summary>The board's video card frames; empty while no card has been touched.</summary>
    public IReadOnlyList<CalypsoFrame> Video { get; init; } = [];

    /// <summary>The board's accounting.</summary>
    public CabinetAccountingSnapshot Stats { get; init; } = CabinetAccountingSnapshot.Empty;
}
