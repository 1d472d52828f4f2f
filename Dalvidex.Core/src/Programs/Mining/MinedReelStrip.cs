/*
 * Holds one reel strip's ROM addresses, step count, width table and mask words as an immutable
 * record.
 */
namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// One executable reel strip mined from ROM.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="RawMasks"/> and <paramref name="TrailingMasks"/> carry the strip's
/// mask words in strip order; the symbol count is the length of the width table.
/// </para>
/// </remarks>
public sealed record MinedReelStrip(
    int RomReelIndex,
    uint InitialiserAddress,
    uint ReelDefinitionAddress,
    int StepsPerRevolution,
    uint WidthTableAddress,
    IReadOnlyList<int> WidthTable,
    uint DescriptorAddress,
    uint StripTableAddress,
    IReadOnlyList<uint> RawMasks,
    IReadOnlyList<uint> TrailingMasks)
{
    /// <summary>
    /// Computed from the width table on every read rather than stored, so it always equals
    /// WidthTable.Count.
    /// </summary>
    public int SymbolCount => WidthTable.Count;
}
