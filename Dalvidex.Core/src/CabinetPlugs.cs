/*
 * The key plugs fitted to a board: percentage, stake and jackpot. A program's recorded plug set
 * wins; a program with none recorded boots on the PTP seed.
 */
using Dalvidex.Core.Programs;

namespace Dalvidex.Core;

/// <summary>
/// The percentage, stake and jackpot key plugs a board wears. Keys follow the record's bounds:
/// percentage 0..15, stake 0..7, jackpot 0..15, and 0 is no plug.
/// </summary>
public sealed record CabinetPlugs
{
    /// <summary>
    /// The profile-plug outputs most programs read the percentage key on, lowest key bit first.
    /// </summary>
    /// <remarks>
    /// No program record or table names these devices; CabinetPercentagePlugWiring implies only
    /// that they lie outside the DIL banks' 32 to 47, so the four that follow the banks are assumed.
    /// Nothing drives a profile-plug device into the board yet, so the choice changes no run.
    /// </remarks>
    public static IReadOnlyList<int> StandardPercentageDevices { get; } = [48, 49, 50, 51];

    /// <summary>
    /// The seed the board boots with when nothing is recorded: the reference machine's stake key 3
    /// (25p) and jackpot key 10 (£25), and percentage key 15, the one key whose plan the key legend
    /// records for the reference machine.
    /// </summary>
    public static CabinetPlugs PTP { get; } = new() { PercentageKey = 15, StakeKey = 3, JackpotKey = 10 };

    public int PercentageKey { get; init; }

    public int StakeKey { get; init; }

    public int JackpotKey { get; init; }

    /// <summary>The plug set the program's record carries, or null when none was measured.</summary>
    public static CabinetPlugs? RecordedForProgram(string imageSha256) =>
        ProgramRecordStore.Default.TryGet(imageSha256, out var record) && record?.Plugs is { } plugs
            ? new CabinetPlugs
            {
                PercentageKey = plugs.PercentageKey,
                StakeKey = plugs.StakeKey,
                JackpotKey = plugs.JackpotKey,
            }
            : null;

    /// <summary>The recorded plug set for a program, or the PTP seed.</summary>
    public static CabinetPlugs ForProgram(string imageSha256) => RecordedForProgram(imageSha256) ?? PTP;
}
