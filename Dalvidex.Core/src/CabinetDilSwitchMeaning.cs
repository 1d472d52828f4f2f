/*
 * One legend entry for a DIL switch: what the switch means on and off.
 */
namespace Dalvidex.Core;

/// <param name="Bank">The bank, 1 or 2.</param>
/// <param name="Number">The switch within its bank, 1 to 8.</param>
public sealed record CabinetDilSwitchMeaning(
    int Bank,
    int Number,
    string OnMeaning,
    string OffMeaning);
