namespace Dalvidex.Core.Reels;

/// <summary>
/// The symbols a physical reel shows through its window while resting on one
/// stop: the one above the payline, the one on it, the one below it, and the
/// partial one beneath that.
/// </summary>
/// <param name="Above">The symbol in the cell above the payline, stop N - 1.</param>
/// <param name="Payline">Stop N itself.</param>
/// <param name="Below">Stop N + 1.</param>
/// <param name="Following">Stop N + 2, the partial icon at the bottom edge.</param>
/// <param name="PaylineIndex">The cell the payline crosses.</param>
/// <param name="ScrollFraction">How far the reel rests past stop N, as a fraction of one stop.</param>
public sealed record ReelSymbolWindow(
    string Above,
    string Payline,
    string Below,
    string Following,
    int PaylineIndex,
    double ScrollFraction);
