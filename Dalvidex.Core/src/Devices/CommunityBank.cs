/*
 * The engine-side end of a single cabinet's community link: a CommunityMaster that polls the
 * board's seat and slices the board's replies by the lengths its image carries, standing in for
 * the rest of the bank the cabinet would sit in. On a UART link the board's link port and the
 * bank's own port share a private LinkBus, and Advance delivers what each side sent; on the FPGA
 * DUART the master writes straight into the channel's receiver and hears its transmitter.
 */
namespace Dalvidex.Core.Devices;

public sealed class CommunityBank
{
    private readonly CommunityMaster _master;
    private readonly LinkBus? _bus;
    /// <summary>
    /// The bank's own port on a UART link; null on the DUART.
    /// </summary>
    private readonly LinkPort? _port;
    private readonly CommunityDuart? _duart;
    private readonly int _channel;
    private long _elapsedCycles;

    private CommunityBank(int terminal, IReadOnlyDictionary<byte, int>? replyLengths, LinkPort? boardPort,
        CommunityDuart? duart, int channel)
    {
        _master = new CommunityMaster(Send, terminal, replyLengths);
        _duart = duart;
        _channel = channel;
        if (boardPort is not null)
        {
            _port = new LinkPort { ReceiveSink = _master.ReceiveFromTerminal };
            _bus = new LinkBus();
            _bus.Attach(boardPort);
            _bus.Attach(_port);
        }
    }

    public static CommunityBank ForLinkPort(LinkPort port, int terminal, IReadOnlyDictionary<byte, int>? replyLengths)
    {
        ArgumentNullException.ThrowIfNull(port);
        return new CommunityBank(terminal, replyLengths, port, null, 0);
    }

    public static CommunityBank ForDuart(CommunityDuart duart, int terminal, int channel, IReadOnlyDictionary<byte, int>? replyLengths)
    {
        ArgumentNullException.ThrowIfNull(duart);
        var bank = new CommunityBank(terminal, replyLengths, null, duart, channel);
        if (channel == 0)
            duart.ChannelATransmitted = bank._master.ReceiveFromTerminal;
        else
            duart.ChannelBTransmitted = bank._master.ReceiveFromTerminal;
        return bank;
    }

    /// <summary>
    /// Moves the bank's clock on by the cycles the board ran, polls when a poll is due, and on a
    /// UART link carries the bytes both sides sent.
    /// </summary>
    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        _elapsedCycles += cycles;
        _master.Advance(cycles);
        _bus?.DeliverPending();
    }

    private void Send(byte value)
    {
        if (_port is not null)
            _port.ReceiveByte(value, _elapsedCycles);
        else
            _duart!.Receive(_channel, value);
    }
}
