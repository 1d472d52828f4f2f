namespace Dalvidex.Core.Programs;

/// <summary>Immutable reel count and rest-step geometry for one individually identified game.</summary>
public sealed record ProgramReelDefinition(
    int RomReelIndex,
    ProgramFact<int> SymbolCount,
    ProgramFact<int>? RestingStep = null);

/// <summary>
/// RAM addresses which are only known once ROM-derived game logic proves them. Each address
/// list holds one entry per logical reel, not per selected Program.
/// </summary>
public sealed record ProgramReelStateMap
{
    /// <summary>One current-symbol address per logical reel.</summary>
    public IReadOnlyList<ProgramFact<uint>>? SymbolIndexAddresses { get; init; }

    /// <summary>One whole step-position address per logical reel.</summary>
    public IReadOnlyList<ProgramFact<uint>>? StepPositionAddresses { get; init; }
}
