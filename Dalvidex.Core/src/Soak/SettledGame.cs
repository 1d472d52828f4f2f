namespace Dalvidex.Core.Soak;

/// <summary>One settled game.</summary>
public readonly record struct SettledGame(
    int Reel0,
    int Reel1,
    int Reel2,
    int AwardedPence,
    int BankedPence,
    IReadOnlyList<int> RomSymbolIndex,
    IReadOnlyList<int> RomStepPosition,
    uint PrizeRecord,
    int VariantIndex,
    int StakeIndex) {

    /// <summary>Whether the machine awarded anything at all.</summary>
    public bool Awarded => AwardedPence > 0;
}
