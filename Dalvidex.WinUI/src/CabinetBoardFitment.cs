/*
 * What one board of the running cabinet was built with: the plugs and DIL switches it measured,
 * the program it runs, and the override applied on top, published by the engine host at every
 * power-up for the plugs-and-switches bench.
 */
using Dalvidex.Core;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// One board's fitment as the running machine actually wears it.
/// </summary>
/// <param name="Board">The board number; the master is the profile's host board.</param>
/// <param name="ImageSha256">The program image the board runs.</param>
/// <param name="Plugs">The plugs the board was built with.</param>
/// <param name="Dils">The DIL switches the board was built with.</param>
/// <param name="Override">The fitment override applied at its power-up, or null.</param>
internal sealed record CabinetBoardFitment(
    int Board,
    string ImageSha256,
    CabinetPlugs Plugs,
    CabinetDilSwitches Dils,
    PlugFitmentOverride? Override);
