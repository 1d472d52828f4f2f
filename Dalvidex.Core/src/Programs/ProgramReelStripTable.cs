namespace Dalvidex.Core.Programs;

/// <summary>Reel symbols and strips defined for a program.</summary>
public sealed record ProgramReelStripTable(
    string Program,
    IReadOnlyList<ProgramReelSymbolDefinition> Symbols,
    IReadOnlyList<ProgramReelStripDefinition> Strips);
