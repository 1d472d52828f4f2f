/*
 * One published frame of the cabinet: the master's run state, CPU progress, reels, lamps, inputs,
 * displays, coin counters and accounting, plus one BoardSnapshot per linked station. The engine
 * thread builds a new one for every publish and fills the settable members before it hands the
 * frame over with Volatile.Write, so readers on the UI thread only ever see a finished frame.
 */
using Dalvidex.Core.Devices;
using Dalvidex.Core.Soak;

namespace Dalvidex.WinUI;

/// <summary>
/// The frame the engine host publishes for the UI: the top-level members describe the master
/// board, and <see cref="Boards"/> carries every linked station.
/// </summary>
/// <param name="State">Where the engine stands.</param>
/// <param name="BootComplete">Whether the master reached a playable state.</param>
/// <param name="BootGate">What the boot is waiting for, or "Healthy main loop" once booted.</param>
/// <param name="Instructions">Instructions the master has executed.</param>
/// <param name="Cycles">The master's CPU cycle count.</param>
/// <param name="EmulatedMhz">The measured emulation rate; zero while paused.</param>
/// <param name="ProgramCounter">The master's PC.</param>
/// <param name="ReelFailureLoopCount">Reel failure loops since boot completed.</param>
/// <param name="HomedReelCount">Driven reels that finished homing.</param>
/// <param name="DrivenReelCount">Reels the program drives.</param>
/// <param name="Reels">Every reel of the master.</param>
/// <param name="LampMatrix">The decoded lamp rows.</param>
/// <param name="NamedLamps">Every catalogued lamp, lit or not, by name.</param>
/// <param name="InputStates">Every catalogued input, down or not, by name.</param>
/// <param name="VfdText">The text the VFD shows.</param>
/// <param name="DisplayText">The recent bytes on the display wire, printable.</param>
/// <param name="CoinAcceptorOk">The coin acceptor answered valid requests and no invalid one.</param>
/// <param name="HopperOk">The hopper answered valid requests and no invalid one.</param>
/// <param name="CreditEventCounter">The coin acceptor's event counter.</param>
/// <param name="CoinsAccepted">Coins the acceptor took.</param>
/// <param name="CoinsRejected">Coins the acceptor refused.</param>
/// <param name="CoinsDispensed">Coins the hopper paid out.</param>
/// <param name="Fast">Whether pacing is off.</param>
/// <param name="Paused">Whether stepping is paused.</param>
/// <param name="Stats">The accounting of the board that feeds the activity log.</param>
/// <param name="PacePercent">The pace against real time once the machine has proved slow; else null.</param>
/// <param name="ErrorMessage">Why the engine stopped, or null.</param>
public sealed record CabinetSnapshot(
    CabinetRunState State,
    bool BootComplete,
    string BootGate,
    long Instructions,
    long Cycles,
    double EmulatedMhz,
    uint ProgramCounter,
    long ReelFailureLoopCount,
    int HomedReelCount,
    int DrivenReelCount,
    IReadOnlyList<ReelSnapshot> Reels,
    IReadOnlyList<uint> LampMatrix,
    IReadOnlyDictionary<string, bool> NamedLamps,
    IReadOnlyDictionary<string, bool> InputStates,
    string VfdText,
    string DisplayText,
    bool CoinAcceptorOk,
    bool HopperOk,
    byte CreditEventCounter,
    long CoinsAccepted,
    long CoinsRejected,
    long CoinsDispensed,
    bool Fast,
    bool Paused,
    CabinetAccountingSnapshot Stats,
    int? PacePercent,
    string? ErrorMessage)
{
    /// <summary>One entry per linked station; empty on a single cabinet.</summary>
    public IReadOnlyList<BoardSnapshot> Boards { get; init; } = [];

    /// <summary>The master's lamp alias table.</summary>
    public CabinetLampAliases? LampAliases { get; init; }

    /// <summary>The master's LED digits, first to last; null when it carries no such device.</summary>
    public IReadOnlyList<string>? LedDigits { get; init; }

    /// <summary>The LED digits as one string; null when there are none.</summary>
    public string? LedText => LedDigits is { } digits ? string.Concat(digits) : null;

    /// <summary>What a stand-in master seated on the link reports, or null.</summary>
    public string? LinkNotice { get; set; }

    /// <summary>The master's video card frames; empty while no card has been touched.</summary>
    public IReadOnlyList<CalypsoFrame> Video { get; set; } = [];

    /// <summary>The master's own accounting.</summary>
    public CabinetAccountingSnapshot MasterStats { get; set; } = CabinetAccountingSnapshot.Empty;

    /// <summary>The stations' accounting summed; empty on a single cabinet.</summary>
    public CabinetAggregateSnapshot Totals { get; set; } = CabinetAggregateSnapshot.Empty;
}
