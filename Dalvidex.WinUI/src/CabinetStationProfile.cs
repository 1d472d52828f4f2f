/*
 * One linked station of a cabinet profile: its board, its own ROM, CompactFlash root and battery,
 * the terminal-id plug nibble it is strapped with, the plug set its program wears, and the layout's
 * fitment override for it.
 */
using Dalvidex.Core;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// A station riding the host's harness.
/// </summary>
/// <param name="Board">The board the layout declares the station's ROM on.</param>
/// <param name="RomPath">The station's ROM on disk.</param>
/// <param name="CompactFlashRoot">The station's CompactFlash root.</param>
/// <param name="BatteryPath">The station's own battery file.</param>
/// <param name="TerminalIdPlugNibble">The terminal-id plug nibble of its seat.</param>
/// <param name="Plugs">The plug set recorded for its program.</param>
internal sealed record CabinetStationProfile(
    int Board,
    string RomPath,
    string CompactFlashRoot,
    string BatteryPath,
    int TerminalIdPlugNibble,
    CabinetPlugs Plugs)
{
    /// <summary>The layout's plug fitment override for this station, or null.</summary>
    public PlugFitmentOverride? Fitment { get; init; }
}
