using System.Collections.Generic;

namespace Dalvidex.Core.Reels;

/// <summary>One physical reel's strip: the symbols it carries in carriage order.</summary>
/// <param name="Bank">The symbol bank this reel draws from.</param>
/// <param name="RomReelIndex">The ROM reel index this strip is mapped to.</param>
/// <param name="SymbolCount">How many positions the strip has.</param>
/// <param name="Symbols">The strip's symbols in carriage order.</param>
/// <param name="RestingStep">The recorded position a reset leaves the strip on, or null when none was recorded.</param>
public sealed record ReelStripDefinition(
    string Bank,
    int RomReelIndex,
    int SymbolCount,
    IReadOnlyList<string> Symbols,
    int? RestingStep = null)
{
    /// <summary>
    /// The position a reset leaves this strip on: the recorded step when it lies within
    /// one symbol, otherwise the middle of a symbol.
    /// </summary>
    public int RestingStepOrDefault(int stepsPerSymbol)
        => RestingStep is >= 0 and int step && step < stepsPerSymbol ? step : stepsPerSymbol / 2;
}
