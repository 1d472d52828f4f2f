namespace Dalvidex.WinUI;

/// <summary>
/// One reel's position and drive state at a moment in time.
/// </summary>
public sealed record ReelSnapshot(
    int Index,
    int Position,
    int SymbolCount,
    int StepsPerSymbol,
    bool Homed,
    bool Driven);
