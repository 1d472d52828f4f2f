/*
 * Models a two-channel serial part as registers and queues. Bytes from outside enter a channel's
 * receive queue through Receive, and the cabinet's register writes go through Write. Advance
 * re-arms each transmit holding flag after a transmit. Every change that can move a status bit
 * calls the interrupt-changed callback, so the owner re-reads InterruptAsserted afterwards instead
 * of tracking bits itself. Each transmitted byte goes both to the constructor's callback and to
 * the optional per-channel hook that a link endpoint sets.
 */
namespace Dalvidex.Core.Devices;

/// <summary>
/// The community link's port: a DUART on the FPGA with two channels, A and B.
/// </summary>
/// <remarks>
/// <para>
/// This models the part's programming model rather than its circuitry. Each channel occupies
/// <see cref="ChannelStride" /> bytes, A below B, and a write to <see cref="InterruptRegister" />
/// sets the interrupt mask.
/// </para>
/// <para>
/// A datum arrives on <see cref="Receive" /> and queues until the cabinet reads it.
/// <see cref="Advance" /> empties each channel's transmit holding register again.
/// </para>
/// </remarks>
public sealed class CommunityDuart
{
    /// <summary>The part decodes sixteen bytes: two eight-byte channels.</summary>
    public const int RegisterSpan = 2 * ChannelStride;

    /// <summary>Channel B sits eight registers above A, and the pair occupies sixteen bytes.</summary>
    public const int ChannelStride = 8;

    /// <summary>Writing this offset sets the interrupt mask.</summary>
    public const int InterruptRegister = 5;

    /// <summary>The interrupt status bits.</summary>
    public const byte TransmitReadyA = 0x01;

    public const byte ReceiveReadyA = 0x02;
    public const byte TransmitReadyB = 0x10;
    public const byte ReceiveReadyB = 0x20;

    /// <summary>
    /// Index 0 is channel A and index 1 is channel B; every accessor, the status bits and
    /// ChannelIndex depend on this order.
    /// </summary>
    private readonly Channel[] _channels;
    private readonly Action _interruptChanged;
    private readonly Action<int, byte> _transmitted;
    private byte _interruptMask;

    /// <summary>
    /// Both callbacks are required. interruptChanged fires after every receive, write, reset and
    /// re-armed holding register. transmitted gets the channel index (0 or 1) with each byte
    /// written to a transmit register.
    /// </summary>
    public CommunityDuart(Action interruptChanged, Action<int, byte> transmitted)
    {
        _interruptChanged = interruptChanged ?? throw new ArgumentNullException(nameof(interruptChanged));
        _transmitted = transmitted ?? throw new ArgumentNullException(nameof(transmitted));
        _channels = [new Channel(), new Channel()];
    }

    public byte InterruptStatus
    {
        get
        {
            // Channel A's bits sit in the low nibble and B's in the high nibble, so A ready to
            // transmit while B holds a received byte gives 0x01 | 0x20 = 0x21.
            byte Status = 0;
            if (_channels[0].TransmitReady)
                Status |= TransmitReadyA;
            if (_channels[0].ReceiveReady)
                Status |= ReceiveReadyA;
            if (_channels[1].TransmitReady)
                Status |= TransmitReadyB;
            if (_channels[1].ReceiveReady)
                Status |= ReceiveReadyB;
            return Status;
        }
    }

    public byte InterruptMask => _interruptMask;

    /// <summary>Whether any status bit the interrupt mask enables is set.</summary>
    public bool InterruptAsserted => (InterruptStatus & _interruptMask) != 0;

    /// <summary>Whether a command has switched Channel A's receiver on.</summary>
    public bool ChannelAReceiverEnabled => _channels[0].ReceiverEnabled;

    public bool ChannelBReceiverEnabled => _channels[1].ReceiverEnabled;

    public long ChannelAReceivedCount => _channels[0].ReceivedCount;

    public long ChannelBReceivedCount => _channels[1].ReceivedCount;

    public int ChannelAPending => _channels[0].Pending;

    public int ChannelBPending => _channels[1].Pending;

    /// <summary>
    /// Receives each byte the cabinet writes to Channel A's transmit register;
    /// <see cref="ChannelBTransmitted" /> does the same for Channel B.
    /// </summary>
    public Action<byte>? ChannelATransmitted { get; set; }

    public Action<byte>? ChannelBTransmitted { get; set; }

    /// <summary>Nothing is dropped: a terminal that sends twice before the cabinet's sweep is serviced holds both data.</summary>
    public void Receive(int channel, byte value)
    {
        // The byte queues even while the receiver is off. It only shows as ReceiveReady once a
        // command enables the receiver, and a command with upper nibble 0x20 discards it.
        _channels[ChannelIndex(channel)].Queue.Enqueue(value);
        _interruptChanged();
    }

    public void Write(uint offset, byte value)
    {
        // The mask register is matched on the whole offset, so only offset 5 sets the mask; offset
        // 13 reaches channel B's decode at local register 5, where no case acts.
        if (offset == InterruptRegister)
        {
            _interruptMask = value;
            _interruptChanged();
            return;
        }

        // Offsets 8 and above select channel B, and offset % 8 picks the register, so offset 11 is
        // B's transmit register and offset 10 is B's command register.
        int Index = offset >= ChannelStride ? 1 : 0;
        Channel Channel = _channels[Index];
        // Only local registers 2 (command) and 3 (transmit) act; any other register changes
        // nothing but still raises the callback below.
        switch (offset % ChannelStride)
        {
            case 2:
                Command(Channel, value);
                break;
            case 3:
                // Clearing the holding flag drops TransmitReady until the next Advance, and that
                // later return to ready is the transmit interrupt edge.
                Channel.TransmitHolding = false;
                _transmitted(Index, value);
                (Index == 0 ? ChannelATransmitted : ChannelBTransmitted)?.Invoke(value);
                break;
        }

        _interruptChanged();
    }

    /// <summary>
    /// Reading offset 5 gives the interrupt status, where a write sets the mask. Otherwise the
    /// offset picks the channel as Write does: local register 1 reads that channel's status and
    /// local register 3 takes its next received byte. Every other register reads as zero.
    /// </summary>
    public byte Read(uint offset)
    {
        if (offset == InterruptRegister)
            return InterruptStatus;
        Channel Channel = _channels[offset >= ChannelStride ? 1 : 0];
        return (offset % ChannelStride) switch
        {
            1 => Channel.Status,
            3 => ReadData(Channel),
            _ => 0,
        };
    }

    public void Advance(long cycles)
    {
        // Any non-negative count works, and even zero cycles re-arms every emptied holding
        // register, so one Advance after a transmit write is enough.
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        // Each channel's transmit holding register empties again. A new holding-empty condition
        // is an edge like any other, so it signals the interrupt.
        bool holdingEmptied = false;
        foreach (Channel channel in _channels)
        {
            if (!channel.TransmitHolding)
            {
                channel.TransmitHolding = true;
                holdingEmptied = true;
            }
        }

        if (holdingEmptied)
            _interruptChanged();
    }

    public void Reset()
    {
        // Reset returns each channel to its power-on state and clears the mask, so no interrupt
        // can assert until the cabinet writes the mask again.
        foreach (Channel channel in _channels)
            channel.Reset();
        _interruptMask = 0;
        _interruptChanged();
    }

    /// <summary>
    /// The unsigned cast folds negative numbers into the same range check, so both -1 and 2 throw.
    /// </summary>
    private static int ChannelIndex(int channel) =>
        (uint)channel <= 1 ? channel : throw new ArgumentOutOfRangeException(nameof(channel), channel, "The part carries two channels, A and B.");

    private byte ReadData(Channel channel)
    {
        // An empty FIFO reads as zero.
        if (channel.Queue.Count == 0)
            return 0;
        // Only bytes actually taken off the queue are counted; a read of an empty queue leaves
        // ReceivedCount unchanged.
        channel.ReceivedCount++;
        byte Value = channel.Queue.Dequeue();
        _interruptChanged();
        return Value;
    }

    private void Command(Channel channel, byte value)
    {
        // The upper nibble selects a one-off command, then the low four bits enable or disable the
        // receiver and transmitter. Because the low bits apply afterwards, 0x21 clears the queue
        // and then switches the receiver back on.
        switch (value & 0xf0)
        {
            case 0x20:
                channel.ReceiverEnabled = false;
                channel.Queue.Clear();
                break;
            case 0x30:
                channel.TransmitterEnabled = false;
                // Disabling the transmitter also marks its holding register empty, so a later
                // enable finds it ready at once.
                channel.TransmitHolding = true;
                break;
            case 0x40:
                channel.ErrorFlags = 0;
                break;
        }

        if ((value & 0x01) != 0)
            channel.ReceiverEnabled = true;
        if ((value & 0x02) != 0)
            channel.ReceiverEnabled = false;
        // When both the enable and the disable bit are set, the disable bit is tested second and
        // wins, so 0x03 leaves the receiver off.
        if ((value & 0x04) != 0)
            channel.TransmitterEnabled = true;
        if ((value & 0x08) != 0)
            channel.TransmitterEnabled = false;
    }

    private sealed class Channel
    {
        public Queue<byte> Queue { get; } = new();
        public bool ReceiverEnabled { get; set; }
        public bool TransmitterEnabled { get; set; }

        // A fresh channel holds an empty transmit buffer.
        public bool TransmitHolding { get; set; } = true;
        public byte ErrorFlags { get; set; }

        public long ReceivedCount { get; set; }

        public int Pending => Queue.Count;

        /// <summary>
        /// Both ready bits need their matching enable, so a freshly reset channel reports no status
        /// until a command switches it on.
        /// </summary>
        public bool ReceiveReady => ReceiverEnabled && Queue.Count > 0;

        public bool TransmitReady => TransmitterEnabled && TransmitHolding;

        public byte Status => (byte)(ErrorFlags
            | (ReceiveReady ? 0x01 : 0)
            | (Queue.Count > 1 ? 0x02 : 0)
            | (TransmitReady ? 0x04 : 0)
            | (TransmitReady ? 0x08 : 0));

        public void Reset()
        {
            Queue.Clear();
            ReceiverEnabled = false;
            TransmitterEnabled = false;
            TransmitHolding = true;
            ErrorFlags = 0;
            ReceivedCount = 0;
        }

    }
}
