/*
 * Emulates a coin acceptor at address 2 that answers only valid requests from host address 1,
 * assembling its frames byte by byte itself. Coins arrive through InjectCoin, which accepts one
 * only when the master inhibit's bit 0 and the coin's channel bit are both set. An accepted coin
 * is pushed onto a five-entry buffer with a rolling event counter that the host reads back. Host
 * writes to the two inhibit registers are logged as distinct states, stamped with the cycle of the
 * byte that completed the request. SaveState and RestoreState must write and read fields in the
 * same order.
 */
namespace Dalvidex.Core.Devices;

public sealed class CcTalkCoinAcceptor : ICcTalkPeripheral
{
    public const byte Address = 2;
    private const byte HostAddress = 1;
    private const byte AckHeader = 0;
    private const byte NakHeader = 5;
    // Totals, injections and inhibit history are counters and state, never frame lists; this
    // bounds a thousand-credit probe's retained memory.
    private const int ExchangeHistoryCapacity = 64;
    /// <summary>
    /// Five entries, newest first; the read reply always reserves room for all five.
    /// </summary>
    private const int BufferedCreditCapacity = 5;
    private readonly CcTalkPortFrames _frames = new();
    private readonly List<(byte Code, byte SorterPath)> _bufferedCredits = [];
    private byte _creditEventCounter;
    private readonly BoundedHistory<CcTalkExchange> _exchanges = new(ExchangeHistoryCapacity);
    private readonly List<(long Cycle, byte Mask, ushort Channels)> _inhibitChanges = [];
    /// <summary>
    /// Set on every received byte, so an inhibit change is stamped with the cycle of the frame's
    /// final byte.
    /// </summary>
    private long _lastReceiveCycle;

    public CcTalkCoinAcceptor(CabinetCoinAcceptorIdentity? identity = null)
    {
        Identity = identity ?? CabinetCoinAcceptorCatalog.Default;
    }

    public CabinetCoinAcceptorIdentity Identity { get; }

    public IReadOnlyList<int> ChannelValues { get; set; } = [];

    /// <summary>Whether any channel values are known.</summary>
    public bool KnowsChannelValues => ChannelValues.Count != 0;
    public IReadOnlyList<CcTalkExchange> Exchanges => _exchanges.Snapshot();

    public IReadOnlyList<(long Cycle, byte Mask, ushort Channels)> InhibitChanges => _inhibitChanges;

    public long TotalExchangeCount => _exchanges.TotalCount;

    public long ValidRequestCount { get; private set; }
    public long InvalidRequestCount { get; private set; }
    public ushort InhibitMask { get; private set; }
    public byte MasterInhibit { get; private set; }
    public byte CreditEventCounter => _creditEventCounter;
    public long AcceptedInjectionCount { get; private set; }
    public long RejectedInjectionCount { get; private set; }

    /// <summary>
    /// Whether a credit code would be processed at all: the master inhibit's accept enable set and
    /// the channel's per-channel enable. This after-state matters: the host acknowledges
    /// enables and disables before it has issued the follow-up that moves both.
    /// </summary>
    public bool IsChannelAccepting(byte creditCode)
    {
        if (creditCode is < 1 or > 16)
        {
            return false;
        }
        // Bit 0: accept. Clear it and no channel's per-channel bit changes anything — the muted
        // machine. Both bits must be set for a coin to be processed.
        if ((MasterInhibit & 1) == 0)
        {
            return false;
        }
        // Codes 1 to 8 map to bits 8 to 15 and codes 9 to 16 to bits 0 to 7, matching the
        // high-byte-first order of the inhibit write; code 3 tests bit 10 and code 12 tests bit 3.
        int channelBit = creditCode <= 8 ? 8 + (creditCode - 1) : creditCode - 9;
        return (InhibitMask & (1 << channelBit)) != 0;
    }

    /// <summary>
    /// The channels that have ever been accepting — a declaration's recorded side, kept beside
    /// <see cref="KnowsChannelValues"/> because only the exchange holds them.
    /// </summary>
    public IReadOnlyList<int> EverAcceptingChannels
    {
        get
        {
            // Only logged states with master bit 0 set contribute, and their channel masks are
            // ORed, so a channel enabled once and later disabled is still listed; Reset and
            // RestoreState empty the log.
            ushort ever = 0;
            foreach ((long _, byte mask, ushort channels) in _inhibitChanges)
            {
                if ((mask & 1) != 0) ever |= channels;
            }
            var result = new List<int>();
            for (int code = 1; code <= 16; code++)
            {
                int channelBit = code <= 8 ? 8 + (code - 1) : code - 9;
                if ((ever & (1 << channelBit)) != 0) result.Add(code);
            }
            return result;
        }
    }

    /// <summary>The channel code of a known value; 1 (uncatalogued) when the value is unknown.</summary>
    public byte ChannelFor(int pence)
    {
        // Only the first 16 values are searched and the first match wins; with values [5, 10, 20],
        // 20 pence gives code 3, and an unknown value falls back to code 1.
        for (int i = 0; i < ChannelValues.Count && i < 16; i++)
        {
            if (ChannelValues[i] == pence)
            {
                return (byte)(i + 1);
            }
        }
        return 1;
    }

    /// <summary>
    /// Returns false when the chosen channel is not accepting, including an unknown value routed to
    /// code 1 while code 1 is disabled.
    /// </summary>
    public bool InjectCoinWorth(int pence, byte sorterPath = 1)
        => InjectCoin(ChannelFor(pence), sorterPath);

    public const byte UncataloguedChannel = 1;
    public const int PoundPence = 100;

    public bool InjectCoin(byte creditCode, byte sorterPath = 1)
    {
        if (creditCode is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(creditCode), "A ccTalk coin credit code must be in the range 1..16.");
        }
        if (sorterPath == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sorterPath), "An accepted coin must report a non-zero sorter path.");
        }
        // A denied coin is refused, not buffered: the device writes nothing, so the
        // host learns of the difference only when a declared credit fails to appear.
        if (!IsChannelAccepting(creditCode))
        {
            RejectedInjectionCount++;
            return false;
        }
        // The counter wraps from 255 to 1, so 0 is seen only after a reset and before any coin.
        _creditEventCounter = _creditEventCounter == byte.MaxValue ? (byte)1 : (byte)(_creditEventCounter + 1);
        // The newest credit goes first and a sixth entry pushes out the oldest. Reading never
        // removes entries, so the host relies on the counter to tell what is new.
        _bufferedCredits.Insert(0, (creditCode, sorterPath));
        if (_bufferedCredits.Count > BufferedCreditCapacity)
        {
            _bufferedCredits.RemoveAt(_bufferedCredits.Count - 1);
        }
        AcceptedInjectionCount++;
        return true;
    }

    public byte[]? ReceiveByte(byte value, long cycle, int port = 0)
    {
        _lastReceiveCycle = cycle;
        byte[]? complete = _frames.Accept(port, value);
        if (complete is null)
        {
            return null;
        }
        bool valid = CcTalkCodec.IsValid(complete);
        if (valid) ValidRequestCount++; else InvalidRequestCount++;
        // Frames for another destination, from another source or with a bad checksum are still
        // logged, with an empty response, and return null so the bus sees no answer.
        byte[] response = valid && complete[0] == Address && complete[2] == HostAddress
            ? HandleRequest(complete)
            : [];
        _exchanges.Add(new CcTalkExchange(cycle, complete, response));
        return response.Length == 0 ? null : response;
    }

    public void Reset()
    {
        _frames.Reset();
        _bufferedCredits.Clear();
        _creditEventCounter = 0;
        _exchanges.Clear();
        ValidRequestCount = 0;
        InvalidRequestCount = 0;
        InhibitMask = 0;
        MasterInhibit = 0;
        AcceptedInjectionCount = 0;
        RejectedInjectionCount = 0;
        _inhibitChanges.Clear();
        _lastReceiveCycle = 0;
    }

    private void RecordInhibitState()
    {
        // Identical consecutive states are not logged again, so repeated writes of the same values
        // leave the log unchanged.
        if (_inhibitChanges.Count > 0 && _inhibitChanges[^1] is var (_, lastMask, lastChannels)
            && lastMask == MasterInhibit && lastChannels == InhibitMask)
        {
            return;
        }
        _inhibitChanges.Add((_lastReceiveCycle, MasterInhibit, InhibitMask));
    }

    private byte[] HandleRequest(byte[] request)
    {
        byte header = request[3];
        // The frame was checked before this call, so request[1] data bytes are known to follow the
        // header.
        ReadOnlySpan<byte> data = request.AsSpan(4, request[1]);
        // Any header not listed gets a NAK reply with no data; 230 returns the mask high byte
        // first, mirroring the layout that 231 accepts.
        return header switch
        {
            1 => ResetDevice(),
            192 => ReplyText(DatabaseVersion),
            210 => Ack(),
            222 => Ack(),
            227 => Reply([MasterInhibit]),
            228 => ModifyMasterInhibit(data),
            229 => ReadBufferedCredits(),
            230 => Reply([(byte)(InhibitMask >> 8), (byte)InhibitMask]),
            231 => ModifyInhibitStatus(data),
            241 => ReplyText("1.0"),
            242 => Reply(SerialNumber),
            244 => ReplyText(Identity.ProductCode),
            245 => ReplyText(EquipmentCategory),
            246 => ReplyText(Identity.Manufacturer),
            247 => ReplyText(EquipmentCategory),
            249 => Reply(PollingPriority),
            253 => Ack(),
            254 => Ack(),
            _ => CcTalkCodec.Build(HostAddress, Address, NakHeader, [])
        };
    }

    private byte[] ResetDevice()
    {
        // Unlike Reset, this keeps the request and injection counters, the exchange log and the
        // inhibit log; it clears only the inhibits and the credit state, and it logs no inhibit
        // change.
        InhibitMask = 0;
        MasterInhibit = 0;
        _creditEventCounter = 0;
        _bufferedCredits.Clear();
        return Ack();
    }

    private byte[] ModifyMasterInhibit(ReadOnlySpan<byte> data)
    {
        // A wrong data length is refused with a NAK and leaves the register unchanged.
        if (data.Length != 1)
        {
            return CcTalkCodec.Build(HostAddress, Address, NakHeader, []);
        }
        MasterInhibit = data[0];
        RecordInhibitState();
        return Ack();
    }

    private byte[] ModifyInhibitStatus(ReadOnlySpan<byte> data)
    {
        if (data.Length != 2)
        {
            return CcTalkCodec.Build(HostAddress, Address, NakHeader, []);
        }
        // Example: data [0x04, 0x00] gives mask 0x0400, bit 10, which enables channel 3 only.
        InhibitMask = (ushort)((data[0] << 8) | data[1]);
        RecordInhibitState();
        return Ack();
    }

    private byte[] ReadBufferedCredits()
    {
        // Eleven bytes: the event counter, then five code and sorter pairs newest first, with
        // unfilled pairs left as zeros.
        var payload = new byte[1 + BufferedCreditCapacity * 2];
        payload[0] = _creditEventCounter;
        for (int i = 0; i < _bufferedCredits.Count; i++)
        {
            payload[1 + i * 2] = _bufferedCredits[i].Code;
            payload[2 + i * 2] = _bufferedCredits[i].SorterPath;
        }
        return Reply(payload);
    }

    private static byte[] Ack() => Reply([]);

    private static byte[] ReplyText(string value) => Reply(System.Text.Encoding.ASCII.GetBytes(value));
    private static byte[] Reply(ReadOnlySpan<byte> data) => CcTalkCodec.Build(HostAddress, Address, AckHeader, data);

    internal void SaveState(System.IO.BinaryWriter writer)
    {
        // Fields are written in exactly the order RestoreState reads them, so any change must be
        // made to both.
        State.StateSection.Write(writer, "CCTA");
        writer.Write(_creditEventCounter);
        writer.Write(_lastReceiveCycle);
        writer.Write(InhibitMask);
        writer.Write(MasterInhibit);
        writer.Write(ValidRequestCount);
        writer.Write(InvalidRequestCount);
        writer.Write(AcceptedInjectionCount);
        writer.Write(RejectedInjectionCount);
        _frames.SaveState(writer);
        // The count comes before the pairs so the reader knows how many to consume.
        writer.Write(_bufferedCredits.Count);
        foreach ((byte code, byte sorter) in _bufferedCredits)
        {
            writer.Write(code);
            writer.Write(sorter);
        }
    }

    internal void RestoreState(System.IO.BinaryReader reader)
    {
        State.StateSection.Expect(reader, "CCTA");
        _creditEventCounter = reader.ReadByte();
        _lastReceiveCycle = reader.ReadInt64();
        InhibitMask = reader.ReadUInt16();
        MasterInhibit = reader.ReadByte();
        ValidRequestCount = reader.ReadInt64();
        InvalidRequestCount = reader.ReadInt64();
        AcceptedInjectionCount = reader.ReadInt64();
        RejectedInjectionCount = reader.ReadInt64();
        _frames.RestoreState(reader);
        _bufferedCredits.Clear();
        int credits = reader.ReadInt32();
        for (int i = 0; i < credits; i++)
        {
            byte code = reader.ReadByte();
            byte sorter = reader.ReadByte();
            _bufferedCredits.Add((code, sorter));
        }
        // The exchange history is diagnostic, not machine state: cycle-stamped in the old engine's
        // frame, it carries no credit coordinate to rebase onto.
        _exchanges.Clear();
        // The inhibit log is not saved either, so EverAcceptingChannels starts empty after a
        // restore.
        _inhibitChanges.Clear();
    }

    public const string EquipmentCategory = "Coin Acceptor";
    public const string DatabaseVersion = "UK-A-001";
    private static readonly byte[] SerialNumber = [0x40, 0xE2, 0x01];
    private static readonly byte[] PollingPriority = [0x02, 0x14];
}
