namespace Dalvidex.Core.Programs;

/// <summary>Observed outcome of whether the player took the price of play.</summary>
public sealed record ProgramTradingObservation
{
    /// <summary>Whether the player took the price of play.</summary>
    public required bool TookThePriceOfPlay { get; init; }

    /// <summary>Free-text note on the observation.</summary>
    public required string Note { get; init; }
}
