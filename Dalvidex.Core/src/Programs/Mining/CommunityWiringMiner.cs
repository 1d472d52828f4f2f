/*
 * Scans a ROM image for the terminal's community frame header: the lead-in byte and the
 * from-terminal marker stored one after the other into the same serial transmit register. The
 * register names the port and channel. Within the 128 bytes before the header, a single pushed
 * address of a 0xFFFF-terminated list of DIL device selectors gives the seat strapping. Every
 * header must name the same register and the same list.
 */
using System.Buffers.Binary;
using Dalvidex.Core.Devices;

namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// Finds which serial channel the image's community code drives and how it reads its seat.
/// </summary>
/// <remarks>
/// A header is <c>move.b #$1B,tx</c> followed at once by <c>move.b #$13,tx</c>, where tx is the
/// transmit register of UART1, UART2 or one of the community DUART's two channels. An image that
/// sends no header carries no community code and yields nothing.
/// </remarks>
public sealed class CommunityWiringMiner
{
    private const ushort StoreByteImmediateToAbsolute = 0x13FC;
    private const int HeaderLength = 16;
    private const int MaximumSeatDevices = 4;

    /// <summary>The transmit registers, in the image's channel order 0 to 3.</summary>
    private static readonly uint[] TransmitRegisters =
    [
        0xF000_0000 + MbarRegisters.Uart1Base + 0x0C,
        0xF000_0000 + MbarRegisters.Uart2Base + 0x0C,
        0x2000_0000 + PlutoFpga.CommunityDuartOffset + 3,
        0x2000_0000 + PlutoFpga.CommunityDuartOffset + CommunityDuart.ChannelStride + 3,
    ];

    private static readonly CommunityPort[] Ports =
        [CommunityPort.Uart1, CommunityPort.Uart2, CommunityPort.FpgaPort, CommunityPort.FpgaPort];

    public CommunityWiringMatch? Mine(ReadOnlySpan<byte> image, uint baseAddress)
    {
        CommunityWiringMatch? match = null;
        for (var offset = 0; offset + HeaderLength <= image.Length; offset += 2)
        {
            if (!IsStore(image, offset, CommunityMaster.FrameLeadIn, out var register) ||
                !IsStore(image, offset + 8, CommunityMaster.FromTerminalMarker, out var next) ||
                next != register)
            {
                continue;
            }

            var channel = Array.IndexOf(TransmitRegisters, register);
            if (channel < 0)
            {
                continue;
            }

            var seatDevices = FindSeatDevices(image, baseAddress, offset);
            if (match is null)
            {
                match = new CommunityWiringMatch(Ports[channel], (byte)channel, seatDevices,
                    checked(baseAddress + (uint)offset));
                continue;
            }

            // Two headers on different channels, or reading the seat differently, leave no single
            // answer.
            if (match.ChannelIndex != channel || !match.SeatDevices.SequenceEqual(seatDevices))
            {
                return null;
            }
        }

        return match;
    }

    private static bool IsStore(ReadOnlySpan<byte> image, int offset, byte value, out uint register)
    {
        register = BinaryPrimitives.ReadUInt32BigEndian(image[(offset + 4)..]);
        return BinaryPrimitives.ReadUInt16BigEndian(image[offset..]) == StoreByteImmediateToAbsolute &&
            BinaryPrimitives.ReadUInt16BigEndian(image[(offset + 2)..]) == value;
    }

    /// <summary>
    /// The one list pushed in the window before the header, read as the terminal-id handler's
    /// selector lists are; none when no push or more than one resolves a list, or the list holds
    /// more than four devices or one outside the DIL banks.
    /// </summary>
    private static int[] FindSeatDevices(ReadOnlySpan<byte> image, uint baseAddress, int headerOffset) =>
        TerminalIdentityMiner.TryFindList(image, baseAddress, headerOffset, out _, out var selectors)
            && selectors.Length <= MaximumSeatDevices
            && selectors.All(selector => selector <= CommunityWiringMatch.LastDilDevice)
            ? [.. selectors.Select(selector => (int)selector)]
            : [];
}
