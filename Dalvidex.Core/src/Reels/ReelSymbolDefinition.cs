namespace Dalvidex.Core.Reels;

/// <summary>
/// One symbol a bank defines: its name, kind, asset, and optional rank, value and note.
/// </summary>
public sealed record ReelSymbolDefinition(
    string Name,
    string Kind,
    string Asset,
    int? Rank,
    int? Value,
    string? Note);
