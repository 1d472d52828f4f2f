/*
 * Decides, from a loaded program image, which serial port carries the community link, and connects
 * the matching endpoint. For mines the image once and bundles the mined wiring, the chosen
 * CabinetSerialWiring and any message table into one record. Attach builds an engine-side reply
 * bank from that record and AttachTo builds a wire-side port from it, so both paths agree on the
 * port and channel. The seat is read from the DIL switches at call time, so it follows the
 * switches while the mined data stays fixed.
 */
using Dalvidex.Core.Memory;
using Dalvidex.Core.Programs;
using Dalvidex.Core.Programs.Mining;

namespace Dalvidex.Core.Devices;

/// <summary>
/// The one place the community link's port is chosen, for the engine and for any cabinet that drives it.
/// The engine attaches a reply bank with <see cref="Attach" />; a monitor attaches a link with
/// <see cref="AttachTo" />. Deciding the port in one place is what keeps a build from wiring one port,
/// polling another, and expecting replies back on a third.
/// </summary>
/// <remarks>
/// Everything this needs is read from the image and from the machine's own switches, so it is the same
/// answer whoever asks. An image that does not carry the code at all leaves the fitment with no mined
/// wiring.
/// </remarks>
/// <param name="Wiring">The serial wiring chosen for the image.</param>
/// <param name="Mined">The wiring the image mined; null for an image that carries no community code.</param>
/// <param name="Messages">The message table the image carries, or null (<see cref="CommunityMessageTableMiner" />).</param>
public sealed record CommunityFitment(
    CabinetSerialWiring Wiring,
    CommunityWiringMatch? Mined,
    CommunityMessageTableMatch? Messages = null)
{
    /// <summary>The mined channel index of the community FPGA port's channel A.</summary>
    public const byte CommunityDuartChannelAIndex = 2;

    /// <summary>
    /// These are DUART channel numbers as CommunityDuart takes them (0 for A, 1 for B), separate
    /// from the mined indices 2 and 3 that name the same two channels.
    /// </summary>
    private const int CommunityDuartChannelA = 0;

    /// <summary>The community FPGA port's other channel - B. <see cref="CommunityDuartChannelAIndex" /> is A.</summary>
    private const byte CommunityDuartChannelBIndex = 3;

    private const int CommunityDuartChannelB = 1;

    /// <summary>The image's own port wiring is a proof; the catalogue's figure is a guess.</summary>
    public static CommunityFitment For(S19Image image, bool onALink)
    {
        ArgumentNullException.ThrowIfNull(image);
        CommunityWiringMatch? Mined = Mine(image);
        // A mined UART settles the wiring outright. A mined FPGA port asks the catalogue as if off
        // a link, and only an image with nothing mined passes onALink through. The message table
        // is searched at the image's own base address.
        return new CommunityFitment(WiringFor(image.Sha256, onALink, Mined),
            Mined,
            CommunityMessageTableMiner.Find(image.Data, image.BaseAddress));
    }

    /// <summary>
    /// Only the two return roles count as being on a link; every other role passes false.
    /// </summary>
    public static CommunityFitment For(S19Image image, ProgramRole role) =>
        For(image, role is ProgramRole.CashOutReturn or ProgramRole.CashInReturn);

    public static CommunityWiringMatch? Mine(S19Image image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The miner reads the image bytes against a fixed base of 0x60000000, the same base
        // ReplyLengthsFor uses when it searches DRAM.
        return new CommunityWiringMiner().Mine(image.Data, PlutoBus.DramBaseAddress);
    }

    /// <summary>
    /// The serial wiring for an image: the mined UART where the image carries one, otherwise the
    /// catalogue's entry for the image.
    /// </summary>
    public static CabinetSerialWiring WiringFor(string imageSha256, bool onALink,
        CommunityWiringMatch? mined) =>
        mined?.Port switch
        {
            CommunityPort.Uart1 => CabinetSerialWiring.LinkOnUart1,
            CommunityPort.Uart2 => CabinetSerialWiring.LinkOnUart2,
            CommunityPort.FpgaPort => CabinetSerialCatalog.ForImage(imageSha256, onALink: false),
            _ => CabinetSerialCatalog.ForImage(imageSha256, onALink),
        };

    /// <summary>
    /// True whenever mining found any wiring, so an FPGA channel index other than 2 or 3 still
    /// counts here while Attach and AttachTo return null for it.
    /// </summary>
    public bool CarriesCommunityCode => Mined is not null;

    /// <summary>
    /// The seat for an image: the mined seat where the image straps it to the DIL switches, otherwise
    /// the strapped terminal.
    /// </summary>
    /// <returns>The answer for the given switches; ask again after a DIL change.</returns>
    public static int SeatOnALink(CommunityWiringMatch? mined, ushort dilSwitchBits, int strappedTerminal) =>
        mined is not null && mined.SeatIsStrapped ? mined.Seat(dilSwitchBits) : strappedTerminal;

    /// <summary>
    /// The reply slicer for the port this fitment wired, against the reply lengths the machine's image
    /// carries (<see cref="CommunityMaster.ReplyLengthsFor" />).
    /// </summary>
    /// <remarks>
    /// A fitment with no mined wiring attaches nothing.
    /// </remarks>
    public CommunityBank? Attach(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (Mined is null)
            return null;
        // The terminal number comes from the DIL switches as they stand at attach time where the
        // image straps its seat to them, else from the terminal plug; a later switch change needs a
        // fresh Attach. Without a seat (switches all off, no plug) no bank is attached.
        int Terminal = SeatOnALink(Mined, machine.Dils.ToBits(), PlutoFpga.TerminalForPlugNibble(machine.Bus.Fpga.TerminalIdPlugNibble));
        if (Terminal < 2)
            return null;
        // Only the UART ports and DUART channel A get a bank. Channel B yields null here even
        // though AttachTo can wire it.
        return Mined.Port switch
        {
            CommunityPort.Uart1 or CommunityPort.Uart2 => CommunityBank.ForLinkPort(
                machine.Bus.Mbar.LinkPort, Terminal, CommunityMaster.ReplyLengthsFor(machine)),
            CommunityPort.FpgaPort when Mined.ChannelIndex == CommunityDuartChannelAIndex =>
                CommunityBank.ForDuart(machine.Bus.Fpga.CommunityDuart, Terminal, CommunityDuartChannelA,
                    CommunityMaster.ReplyLengthsFor(machine)),
            _ => null,
        };
    }

    /// <summary>
    /// The port this fitment drives, attached to whatever cable the cabinet plugs into - the one call a
    /// monitor makes where the engine's <see cref="Attach" /> reaches in through the bus.
    /// </summary>
    /// <remarks>
    /// A UART link attaches the machine's own link port. An FPGA channel gets a port of its own whose
    /// <see cref="LinkPort.ReceiveSink" /> feeds the DUART's receiver, while
    /// <see cref="CommunityDuart.ChannelATransmitted" /> or <see cref="CommunityDuart.ChannelBTransmitted" />
    /// carries the cabinet's transmit back to it.
    /// </remarks>
    public LinkPort? AttachTo(LinkBus wire, Machine machine)
    {
        ArgumentNullException.ThrowIfNull(wire);
        ArgumentNullException.ThrowIfNull(machine);
        // Inside the FPGA arms Mined cannot be null, because Mined?.Port can only equal FpgaPort
        // when Mined exists.
        LinkPort? Port = Mined?.Port switch
        {
            CommunityPort.Uart1 or CommunityPort.Uart2 => machine.Bus.Mbar.LinkPort,
            CommunityPort.FpgaPort when Mined.ChannelIndex == CommunityDuartChannelAIndex =>
                // The return reaches Channel A through its engine-owned bank, which slices the
                // replies itself; over the wire the cabinet owns framing, so the bank is skipped
                // and the byte goes on as it arrived.
                DuartEndpoint(machine, CommunityDuartChannelA),
            CommunityPort.FpgaPort when Mined.ChannelIndex == CommunityDuartChannelBIndex =>
                DuartEndpoint(machine, CommunityDuartChannelB),
            _ => null,
        };
        // Only a chosen port is put on the wire; a null result leaves the bus untouched and tells
        // the caller that no link was fitted.
        if (Port is not null)
            wire.Attach(Port);
        return Port;
    }

    /// <summary>
    /// A port onto an FPGA DUART channel: bytes leaving it reach the DUART's receiver, and the DUART's
    /// transmitter reaches the port. The port's cycles are the CPU's own, so
    /// <see cref="LinkPort.BytesIdleFor" /> is in the cabinet's time.
    /// </summary>
    private static LinkPort DuartEndpoint(Machine machine, int channel)
    {
        CommunityDuart duart = machine.Bus.Fpga.CommunityDuart;
        // Bytes the wire delivers to this endpoint go straight into the DUART's receive queue for
        // the captured channel.
        var endpoint = new LinkPort { ReceiveSink = value => duart.Receive(channel, value) };
        // Each transmit is stamped with the CPU cycle counter read at the moment the cabinet
        // writes the byte, not when the hook was set.
        Action<byte> transmitted = value => endpoint.ReceiveByte(value, machine.Cpu.Cycles);
        // Setting the hook replaces any earlier one on that channel, so calling AttachTo twice
        // leaves only the newest endpoint receiving the cabinet's transmits.
        if (channel == CommunityDuartChannelA)
            duart.ChannelATransmitted = transmitted;
        else
            duart.ChannelBTransmitted = transmitted;
        return endpoint;
    }
}
