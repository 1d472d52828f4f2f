/*
 * Drives the master's side of the link. Advance counts CPU cycles and, every 100 ms of cabinet
 * time at 40,000 cycles per ms, sends a framed, checksummed poll through the send callback.
 * Returning bytes pass through ReceiveFromTerminal, which finds a frame start, looks up the reply
 * length for its id, collects that many bytes and hands them to Complete for checksum and address
 * checks. Lengths come from a mined table when one is given, otherwise from a learner fed the same
 * bytes, and then from a fixed table.
 */
using Dalvidex.Core.Memory;
using Dalvidex.Core.Programs.Mining;

namespace Dalvidex.Core.Devices;

/// <summary>
/// The community link's bus master: it polls one terminal at a fixed interval and checks the
/// replies the terminal frames back.
/// </summary>
public sealed class CommunityMaster
{
    public const byte PollMessageId = 0x01;

    /// <summary>A community frame carries a message id, an address and a two-byte checksum.</summary>
    public const int FrameOverheadBytes = 4;

    public const byte MasterAddressNibble = 0x1;
    public const byte FrameLeadIn = 0x1b;
    public const byte FromMasterMarker = 0x0d;
    public const byte FromTerminalFlaggedMarker = 0x11;
    public const byte FromTerminalMarker = 0x13;

    /// <summary>The highest message id with a length in <see cref="ReplyLength" />.</summary>
    public const byte HighestMessageId = 14;

    /// <summary>The message id whose accepted replies <see cref="PollReplyCount" /> counts.</summary>
    public const byte PollReplyMessageId = 0x02;

    public const byte CapturedDoubleDeckerStatus = 0x06;

    public const byte MasterStatusIdle = 0x00;
    public const int PollIntervalMs = 100;
    private const int CyclesPerMillisecond = 40000; // 40 MHz == 40,000 cycles per ms.

    private readonly Action<byte> _send;
    private readonly IReadOnlyDictionary<byte, int>? _replyLengths;
    private readonly int _terminalNumber;
    private readonly List<byte> _reply = [];
    /// <summary>
    /// Starts at zero, so the first Advance after construction or Reset sends a poll at once.
    /// </summary>
    private long _cyclesUntilPoll;

    /// <summary>Cycles since construction or the last reset.</summary>
    private long _elapsedCycles;
    private ReceiveState _receiveState = ReceiveState.LeadIn;
    private int _expectedLength;

    private enum ReceiveState
    {
        LeadIn,
        Marker,
        MessageId,
        Payload,
    }

    public CommunityMaster(Action<byte> send, int terminalNumber) : this(send, terminalNumber, null)
    {
    }

    /// <summary>
    /// Terminal numbers are limited to 2 through 15, and the upper bound keeps the number within
    /// one nibble of the address byte. A learner exists only when no mined table is supplied.
    /// </summary>
    public CommunityMaster(Action<byte> send, int terminalNumber,
        IReadOnlyDictionary<byte, int>? replyLengths)
    {
        ArgumentNullException.ThrowIfNull(send);
        ArgumentOutOfRangeException.ThrowIfLessThan(terminalNumber, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(terminalNumber, 0x0f);
        _send = send;
        _terminalNumber = terminalNumber;
        _replyLengths = replyLengths;
        Learner = replyLengths is null ? new CommunityFrameLengthLearner() : null;
    }

    /// <summary>
    /// The reply lengths the message table in the machine's DRAM carries, or null where there is none.
    /// </summary>
    public static IReadOnlyDictionary<byte, int>? ReplyLengthsFor(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        // Searches the machine's DRAM with the same 0x60000000 base the fitment uses for mining,
        // and returns null where no table is found.
        return CommunityMessageTableMiner.Find(machine.Bus.Dram, PlutoBus.DramBaseAddress)?.AsMap();
    }

    /// <summary>Whether <see cref="ReplyLengthFor" /> is answering from the image.</summary>
    public bool UsesMinedReplyLengths => _replyLengths is not null;

    /// <summary>The lengths this peer's replies have measured to; null where mined lengths are used.</summary>
    public CommunityFrameLengthLearner? Learner { get; }

    /// <summary>
    /// The lookup order is the mined table, then a learned length above zero, then the built-in
    /// ReplyLength table. With no mined entry and nothing learned, id 0x06 gives 11.
    /// </summary>
    public int ReplyLengthFor(byte messageId) =>
        _replyLengths is not null && _replyLengths.TryGetValue(messageId, out int Mined) ? Mined
        : Learner?.LengthFor(messageId) is { } Learned && Learned > 0 ? Learned
        : ReplyLength(messageId);

    /// <summary>The status byte the master's poll carries. Set before the cabinet boots.</summary>
    public byte MasterStatus { get; set; }

    public int TerminalNumber => _terminalNumber;
    public long PollCount { get; private set; }
    public long SentByteCount { get; private set; }
    public long ReplyByteCount { get; private set; }

    /// <summary>
    /// Replies accepted: a full frame whose checksum closed, addressed to the master from this
    /// process's own terminal number.
    /// </summary>
    public long ReplyCount { get; private set; }

    public long PollReplyCount { get; private set; }
    public long BadChecksumReplyCount { get; private set; }
    public long MisaddressedReplyCount { get; private set; }

    /// <summary>
    /// One byte from the terminal: a reply is collected to the length its message id calls for,
    /// then checked.
    /// </summary>
    public void ReceiveFromTerminal(byte value)
    {
        ReplyByteCount++;
        // The learner sees every byte, including those the state machine below discards, so it can
        // learn ids the master cannot yet frame.
        Learner?.Receive(value, FromTerminalMarker, FromTerminalFlaggedMarker);
        switch (_receiveState)
        {
            case ReceiveState.LeadIn:
                if (value == FrameLeadIn)
                    _receiveState = ReceiveState.Marker;
                break;
            case ReceiveState.Marker:
                _receiveState = value switch
                {
                    FromTerminalFlaggedMarker or FromTerminalMarker => ReceiveState.MessageId,
                    FrameLeadIn => ReceiveState.Marker,
                    _ => ReceiveState.LeadIn,
                };
                break;
            case ReceiveState.MessageId:
                // An id with no known length, such as 0x20, abandons the frame; if that byte is
                // itself a lead-in, it is treated as the start of the next frame.
                int Length = ReplyLengthFor(value);
                if (Length == 0)
                {
                    _receiveState = value == FrameLeadIn ? ReceiveState.Marker : ReceiveState.LeadIn;
                    break;
                }

                _expectedLength = Length;
                _reply.Clear();
                _reply.Add(value);
                _receiveState = ReceiveState.Payload;
                break;
            default:
                _reply.Add(value);
                // The expected length counts the id byte, so for id 0x02 the payload state
                // collects five more bytes after the id.
                if (_reply.Count < _expectedLength)
                    break;
                Complete();
                break;
        }
    }

    private void Complete()
    {
        // The frame is copied and the receive state is reset before any check, so a failed check
        // never leaves the receiver mid-frame.
        byte[] Frame = [.. _reply];
        _reply.Clear();
        _receiveState = ReceiveState.LeadIn;
        ushort Computed = ComputeCrc(Frame.AsSpan()[..^2]);
        var Received = (ushort)(Frame[^2] | (Frame[^1] << 8));
        if (Computed != Received)
        {
            BadChecksumReplyCount++;
            return;
        }

        byte AddressNibble = Frame[1];
        // A reply must carry the master's nibble 1 in the high half and this terminal in the low
        // half, the reverse of the poll's address. Terminal 5, polled with 0x51, must reply with
        // 0x15.
        if (AddressNibble >> 4 != MasterAddressNibble || (AddressNibble & 0x0f) != _terminalNumber)
        {
            MisaddressedReplyCount++;
            return;
        }

        ReplyCount++;
        if (Frame[0] == PollReplyMessageId)
            PollReplyCount++;
    }

    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        _elapsedCycles += cycles;
        _cyclesUntilPoll -= cycles;
        if (_cyclesUntilPoll > 0)
            return;
        // The countdown is reloaded rather than adjusted for overshoot, so a large Advance sends
        // one poll and the next one comes a full 4,000,000 cycles later.
        _cyclesUntilPoll = (long)PollIntervalMs * CyclesPerMillisecond;
        SendPoll();
    }

    public void Reset()
    {
        // Counters and receive state are cleared, but MasterStatus and the learner's lengths are
        // kept. The zeroed countdown makes the next Advance poll immediately.
        _cyclesUntilPoll = 0;
        _elapsedCycles = 0;
        _reply.Clear();
        _receiveState = ReceiveState.LeadIn;
        _expectedLength = 0;
        PollCount = 0;
        SentByteCount = 0;
        ReplyByteCount = 0;
        ReplyCount = 0;
        PollReplyCount = 0;
        BadChecksumReplyCount = 0;
        MisaddressedReplyCount = 0;
    }

    /// <summary>The poll's body: the master status, padded to the poll's length.</summary>
    private byte[] PollPayload()
    {
        // The body is the poll's length less the frame's overhead, and never shorter than one byte.
        int BodyLength = ReplyLengthFor(PollMessageId) - FrameOverheadBytes;
        // With the fixed table, poll id 0x01 has length 5, so the body is one byte; a mined or
        // learned length under five also yields that single byte.
        if (BodyLength < 1)
            BodyLength = 1;
        var Payload = new byte[BodyLength];
        Payload[0] = MasterStatus;
        return Payload;
    }

    /// <summary>
    /// Sends one poll: the lead-in, the master's marker, then the checksummed frame addressed to
    /// this terminal.
    /// </summary>
    private void SendPoll()
    {
        // The poll's address puts the terminal in the high nibble and the master's 1 in the low
        // nibble, so terminal 3 gives 0x31.
        var Address = (byte)((_terminalNumber << 4) | MasterAddressNibble);
        foreach (byte Value in Frame(BuildFrame(PollMessageId, Address, PollPayload())))
        {
            _send(Value);
            SentByteCount++;
        }

        PollCount++;
    }

    public static byte[] Frame(ReadOnlySpan<byte> frame)
    {
        // Frame prepends only the lead-in and the from-master marker, so its output is always
        // master-to-terminal traffic.
        var Wire = new byte[frame.Length + 2];
        Wire[0] = FrameLeadIn;
        Wire[1] = FromMasterMarker;
        frame.CopyTo(Wire.AsSpan(2));
        return Wire;
    }

    /// <summary>A frame of message id, address and payload, closed by its checksum, low byte first.</summary>
    public static byte[] BuildFrame(byte messageId, byte address, ReadOnlySpan<byte> payload)
    {
        var Message = new byte[payload.Length + FrameOverheadBytes];
        Message[0] = messageId;
        Message[1] = address;
        payload.CopyTo(Message.AsSpan(2));
        // The checksum covers the id, address and payload but not the checksum slots, which is how
        // Complete and the learner verify it.
        ushort Checksum = ComputeCrc(Message.AsSpan(0, payload.Length + 2));
        Message[^2] = (byte)Checksum;
        Message[^1] = (byte)(Checksum >> 8);
        return Message;
    }

    /// <summary>
    /// Lengths include the id, the address and both checksum bytes, so 4 means an empty payload.
    /// Ids above 0x0e return 0, which callers treat as unknown.
    /// </summary>
    public static int ReplyLength(byte messageId) => messageId switch
    {
        0x00 => 4,
        0x01 => 5,
        0x02 => 6,
        0x03 => 4,
        0x04 => 4,
        0x05 => 5,
        0x06 => 11,
        0x07 => 10,
        0x08 => 4,
        0x09 => 4,
        0x0a => 4,
        0x0b => 5,
        0x0c => 5,
        0x0d => 6,
        0x0e => 5,
        _ => 0,
    };

    /// <summary>The frame checksum: CRC with polynomial 0x1021, starting from 0xffff.</summary>
    public static ushort ComputeCrc(ReadOnlySpan<byte> values)
    {
        int Register = 0xffff;
        foreach (byte Value in values)
            Register = ((Register << 8) & 0xffff) ^ TableEntry(((Register >> 8) ^ Value) & 0xff);
        return (ushort)Register;
    }

    private static int TableEntry(int index)
    {
        int Register = index << 8;
        for (var Bit = 0; Bit < 8; Bit++)
            Register = (Register & 0x8000) != 0 ? ((Register << 1) ^ 0x1021) & 0xffff : (Register << 1) & 0xffff;
        return Register;
    }
}
