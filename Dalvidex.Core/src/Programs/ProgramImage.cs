using System.Text.Json.Serialization;

namespace Dalvidex.Core.Programs;

/// <summary>
/// A program button and the selector it maps to.
/// </summary>
/// <param name="Input">The program button.</param>
/// <param name="Selector">The selector the program writes.</param>
/// <param name="Source">Where the value came from.</param>
public sealed record ProgramButtonDefinition(
    string Input,
    ushort Selector,
    FactSource Source);

/// <summary>
/// A value read from a program, with where it came from and whether it was verified.
/// </summary>
public sealed record ProgramFact<T>(T Value, FactSource Source, bool Verified = true);

/// <summary>
/// How a program fits the cabinet it runs in.
/// </summary>
public sealed record ProgramCabinetFitment
{
    /// <summary>
    /// Whether the controller must hold the cabinet drive strap line high
    /// for the reel motors to run.
    /// </summary>
    public required bool DriveStrapLineHigh { get; init; }

    /// <summary>The cabinet the firmware identified, for the record.</summary>
    public required string CabinetType { get; init; }

    /// <summary>Where the fitment decision came from.</summary>
    public required string Note { get; init; }
}
