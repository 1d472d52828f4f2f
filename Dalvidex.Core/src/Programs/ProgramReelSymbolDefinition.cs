namespace Dalvidex.Core.Programs;

/// <summary>A reel-symbol definition for one bank.</summary>
public sealed record ProgramReelSymbolDefinition(
    string Bank,
    string Name,
    string Kind,
    string Asset,
    int? Rank,
    int? Value,
    string Note,
    FactSource Source);
