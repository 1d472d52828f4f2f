namespace Dalvidex.Core.Programs;

/// <summary>A reel strip for one bank, with its symbols in order and optional ROM table details.</summary>
public sealed record ProgramReelStripDefinition(
    string Bank,
    int RomReelIndex,
    int SymbolCount,
    IReadOnlyList<string> Symbols,
    FactSource Source,
    ProgramFact<int>? RestingStep = null,
    uint? StripTableAddress = null,
    uint? ReelDefinitionAddress = null,
    int? StepsPerRevolution = null,
    uint? WidthTableAddress = null,
    IReadOnlyList<int>? WidthTable = null,
    IReadOnlyList<uint>? RawMasks = null,
    IReadOnlyList<uint>? TrailingMasks = null);
