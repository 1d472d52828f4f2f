/*
 * Decides how many seats a cabinet presents by mining a master program image for the poll rotation
 * its community pool is built from, and falls back to the three-seat house pattern otherwise.
 * ForProgramFile loads the file and passes the loaded bytes and base address to For. For runs a
 * fresh miner on every call. Derived is true only when the count came from the image itself.
 */
using Dalvidex.Core.Memory;
using Dalvidex.Core.Programs.Mining;

namespace Dalvidex.Core.Devices;

/// <summary>
/// How many seats a cabinet presents, and where that count came from. For a master with no community pool the count is three. For a
/// master with a community pool, the count is read from the rotation that pool is built from (see <see cref="CommunitySeatMiner"/>).
/// </summary>
public readonly record struct CommunitySeating(int Stations, string Authority, bool Derived)
{
    /// <summary>The seat count of the house pattern.</summary>
    public const int HouseStations = 3;

    /// <summary>The fewest stations a linked cabinet seats: a master with nothing to poll is no link.</summary>
    public const int MinimumStations = 1;

    /// <summary>
    /// The most stations a linked cabinet seats: one per terminal-id plug nibble, terminals 2 to 16.
    /// </summary>
    public const int MaximumStations = 15;

    /// <summary>The stations beyond the first, so a three-seat count gives two.</summary>
    public int ExtraStations => Stations - 1;

    /// <summary>
    /// The house pattern: three seats, used whenever the master names no bank.
    /// </summary>
    public static CommunitySeating House { get; } = new(
        HouseStations,
        "DALVIDEX's house pattern, from a real Double Decker cabinet; this master names no bank",
        false);

    /// <summary>
    /// The count a machine running <paramref name="masterImage"/> reads for itself: the rotation its community pool is built from, or
    /// <see cref="House"/>'s three seats when the image names no bank at all.
    /// </summary>
    public static CommunitySeating For(ReadOnlySpan<byte> masterImage, uint baseAddress)
    {
        var match = new CommunitySeatMiner().Mine(masterImage, baseAddress);
        // No match, a match that names no bank, or a seat count below one all give House, so a
        // zero or negative count never leaves this method.
        if (match is null || !match.NamesABank || match.Seats < 1)
        {
            return House;
        }

        return new CommunitySeating(
            match.Seats,
            $"the master's own poll rotation at 0x{match.RotationAddress:X8}, which sweeps seats {match.FirstSeat} to {match.LastSeat} and nothing else",
            true);
    }

    /// <summary>
    /// The count a machine loading the program file at <paramref name="masterRom"/> reads for itself: <see cref="For"/> applied to the
    /// image <see cref="S19Image.Load"/> loads, or the house pattern when that image cannot be read.
    /// </summary>
    public static CommunitySeating ForProgramFile(string masterRom)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(masterRom);

        S19Image program;
        try
        {
            program = S19Image.Load(masterRom);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            // Only these four exception kinds fall back to House; any other propagates to the
            // caller. The copy keeps three seats and Derived false and changes only the authority
            // text.
            return House with { Authority = "DALVIDEX's house pattern; this master's image could not be read" };
        }

        return For(program.Data, program.BaseAddress);
    }
}
