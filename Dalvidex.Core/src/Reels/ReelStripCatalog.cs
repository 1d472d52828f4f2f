/*
 * Holds one program's physical reel strips and turns firmware reel positions into the symbols seen
 * through the window. Strips are found by ROM reel index, and a strip's bank selects its symbol
 * definitions. MapPosition checks the reported symbol count against the strip, measures the
 * absolute detent position as travel from the strip's resting step, and from that derives the
 * payline index, its neighbours and how far the reel sits between symbols. Every index goes
 * through Modulo, so values outside the strip fold back onto it.
 */
namespace Dalvidex.Core.Reels;

/// <summary>
/// Physical reel strips and their symbol definitions, matched to the ROM
/// reels of a registered firmware image.
/// </summary>
public sealed class ReelStripCatalog
{
    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>> _symbolsByBank;
    private readonly IReadOnlyDictionary<int, ReelStripDefinition> _reelsByRomIndex;

    internal ReelStripCatalog(
        string program,
        string imageSha256,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>> symbolsByBank,
        IReadOnlyDictionary<int, ReelStripDefinition> reelsByRomIndex)
    {
        Program = program;
        ImageSha256 = imageSha256;
        _symbolsByBank = symbolsByBank;
        _reelsByRomIndex = reelsByRomIndex;
        // Sorted by ROM reel index once and copied into an array, so the order of Reels does not
        // depend on the dictionary's order.
        Reels = reelsByRomIndex.Values
            .OrderBy(static reel => reel.RomReelIndex)
            .ToArray()
            .AsReadOnly();
    }

    /// <summary>Register key of the program.</summary>
    public string Program { get; }

    /// <summary>Exact embedded ROM/program identity.</summary>
    public string ImageSha256 { get; }

    public IReadOnlyList<ReelStripDefinition> Reels { get; }

    /// <summary>Symbol definitions, keyed by bank and then symbol name.</summary>
    internal IReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>> SymbolsByBank => _symbolsByBank;

    /// <summary>
    /// Throws KeyNotFoundException when no strip is mapped; TryGetReel is the form that does not
    /// throw.
    /// </summary>
    public ReelStripDefinition GetReel(int romReelIndex)
    {
        if (!_reelsByRomIndex.TryGetValue(romReelIndex, out var reel))
        {
            throw new KeyNotFoundException($"No physical strip is mapped to ROM reel {romReelIndex}.");
        }
        return reel;
    }

    public bool TryGetReel(int romReelIndex, out ReelStripDefinition? reel) => _reelsByRomIndex.TryGetValue(romReelIndex, out reel);

    public ReelSymbolDefinition GetSymbol(int romReelIndex, string symbolName)
    {
        var reel = GetReel(romReelIndex);
        // The symbol name is looked up only within the reel's own bank, so the same name can mean
        // different symbols on reels of different banks.
        if (!_symbolsByBank[reel.Bank].TryGetValue(symbolName, out var symbol))
        {
            throw new KeyNotFoundException($"Symbol '{symbolName}' is not defined for bank '{reel.Bank}'.");
        }
        return symbol;
    }

    /// <summary>Physical strip symbol at an arbitrary detent index, wrapping both ways.</summary>
    public string SymbolNameAt(int romReelIndex, int stripIndex)
    {
        var reel = GetReel(romReelIndex);
        // Example: on a 20-symbol strip, index -1 gives symbol 19 and index 21 gives symbol 1.
        return reel.Symbols[Modulo(stripIndex, reel.SymbolCount)];
    }

    public string SymbolKey(int romReelIndex, string symbolName) =>
        ReelSymbolKey.For(Program, GetReel(romReelIndex).Bank, symbolName);

    /// <summary>
    /// Resolves the displayed payline plus physically adjacent cells.
    ///
    /// <para>The firmware reports an absolute detent <paramref name="position"/>
    /// within a path of <paramref name="symbolCount"/> times
    /// <paramref name="stepsPerSymbol"/> steps. The reported symbol count must
    /// match the physical strip. The position is measured from the reel's
    /// resting step, and the payline index moves backward through the cyclic
    /// strip as the position advances, shifted by
    /// <paramref name="calibrationOffset"/>.</para>
    /// </summary>
    public ReelSymbolWindow MapPosition(
        int romReelIndex,
        int position,
        int symbolCount,
        int stepsPerSymbol,
        int calibrationOffset = 0)
    {
        // Position must be non-negative and steps per symbol positive, since both feed the modulo
        // and the division below.
        ArgumentOutOfRangeException.ThrowIfNegative(position);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stepsPerSymbol);

        var reel = GetReel(romReelIndex);
        if (symbolCount != reel.SymbolCount)
        {
            throw new ArgumentException(
                $"ROM reel {romReelIndex} reports {symbolCount} symbols, " +
                $"but its physical strip contains {reel.SymbolCount}.",
                nameof(symbolCount));
        }

        // Whatever resting step the reel supplies, TravelFromCentre falls back to the middle of a
        // symbol when it is outside 0 to stepsPerSymbol - 1.
        var restingStep = reel.RestingStepOrDefault(stepsPerSymbol);
        var travelFromCentre = TravelFromCentre(position, symbolCount, stepsPerSymbol, restingStep);
        var paylineIndex = PaylineIndex(position, symbolCount, stepsPerSymbol, calibrationOffset, restingStep);
        // The fraction of a symbol past the last whole step: with 4 steps per symbol and a travel
        // of 10, it is 2/4 = 0.5.
        var offset = (double)(travelFromCentre % stepsPerSymbol) / stepsPerSymbol;
        // Current is indexed directly because PaylineIndex already wraps into range; the
        // neighbours wrap through Modulo.
        return new ReelSymbolWindow(
            Above: reel.Symbols[Modulo(paylineIndex - 1, reel.SymbolCount)],
            Payline: reel.Symbols[paylineIndex],
            Below: reel.Symbols[Modulo(paylineIndex + 1, reel.SymbolCount)],
            Following: reel.Symbols[Modulo(paylineIndex + 2, reel.SymbolCount)],
            PaylineIndex: paylineIndex,
            ScrollFraction: offset);
    }

    /// <summary>
    /// Maps a firmware position within one complete symbol path to its payline
    /// cell.
    /// </summary>
    public static int PaylineIndex(
        int position,
        int symbolCount,
        int stepsPerSymbol,
        int calibrationOffset = 0,
        int? restingStep = null)
    {
        var travelFromCentre = TravelFromCentre(position, symbolCount, stepsPerSymbol, restingStep);
        // Whole symbols of travel are subtracted, so the index runs backward as the reel advances.
        // Example: 12 symbols of 4 steps, resting step 2, offset 0: position 2 gives travel 0 and
        // index -1, so 11; position 6 gives travel 4 and index -2, so 10.
        return Modulo(calibrationOffset - (travelFromCentre / stepsPerSymbol) - 1, symbolCount);
    }

    private static int TravelFromCentre(int position, int symbolCount, int stepsPerSymbol, int? restingStep)
    {
        var pathSteps = symbolCount * stepsPerSymbol;
        // Without a resting step inside one symbol, the middle of the symbol
        // is taken as the resting step.
        var restingStepIndex = restingStep is >= 0 && restingStep < stepsPerSymbol
            ? restingStep.Value
            : stepsPerSymbol / 2;
        // Subtracting the resting step makes it travel 0, and wrapping keeps the result within one
        // lap. Example: a 48-step lap with resting step 2 maps position 1 to 47.
        return Modulo(position - restingStepIndex, pathSteps);
    }

    private static int Modulo(int value, int modulus)
    {
        // C# % keeps the sign of the dividend, so a negative remainder is lifted into range: -1
        // mod 12 gives -1, then 11.
        var result = value % modulus;
        return result < 0 ? result + modulus : result;
    }
}
