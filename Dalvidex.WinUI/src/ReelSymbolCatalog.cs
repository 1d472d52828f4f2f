namespace Dalvidex.WinUI;

/// <summary>One group of symbols in the reel viewer's symbol list/gallery.</summary>
public sealed record ReelSymbolGroup(
    string Title,
    IReadOnlyList<ReelSymbolRow> Symbols);

/// <summary>One selectable symbol.</summary>
public sealed record ReelSymbolRow(
    string Key,
    string Name,
    string Asset,
    string Reels);
