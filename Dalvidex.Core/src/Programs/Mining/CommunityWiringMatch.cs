namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// The serial channel the image's community code transmits on, and how it reads its seat.
/// </summary>
/// <param name="Port">The port that carries the link.</param>
/// <param name="ChannelIndex">
/// The channel by the image's own numbering: 0 and 1 for UART1 and UART2, 2 and 3 for the FPGA
/// DUART's channels A and B.
/// </param>
/// <param name="SeatDevices">
/// The DIL devices (32 to 47) the image packs into its seat, lowest seat bit first; empty when the
/// seat is not strapped to the switches.
/// </param>
/// <param name="SenderAddress">The unoffset address of the first frame header the image sends.</param>
public sealed record CommunityWiringMatch(
    CommunityPort Port,
    byte ChannelIndex,
    IReadOnlyList<int> SeatDevices,
    uint SenderAddress)
{
    /// <summary>The first DIL device, bank 1 switch 1; bank 2 switch 8 is device 47.</summary>
    internal const int FirstDilDevice = 32;

    internal const int LastDilDevice = 47;

    /// <summary>Whether the image reads its seat from the DIL switches.</summary>
    public bool SeatIsStrapped => SeatDevices.Count > 0;

    /// <summary>
    /// The seat the image reads from the given switches: each listed device's switch is one bit,
    /// so devices [40, 41] with bank 2 switch 2 on give seat 2.
    /// </summary>
    public int Seat(ushort dilSwitchBits)
    {
        var seat = 0;
        for (var index = 0; index < SeatDevices.Count; index++)
        {
            if ((dilSwitchBits & (1 << (SeatDevices[index] - FirstDilDevice))) != 0)
            {
                seat |= 1 << index;
            }
        }

        return seat;
    }
}
