namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// The machine's one door list and why the code that walks it was recognised.
/// </summary>
/// <param name="ListAddress">The unoffset address of the list.</param>
/// <param name="Selectors">The selectors the list supplies, in order, never empty.</param>
/// <param name="Reason">Which walkers accepted the list, for example "two walkers".</param>
public sealed record DoorListMatch(
    uint ListAddress,
    IReadOnlyList<ushort> Selectors,
    string Reason);
