/*
 * Emulates a ccTalk payout hopper at its preferred device address (3 for the first hopper, 4 for
 * the second) that answers valid requests from host address 1, assembling its frames byte by byte
 * itself like the coin acceptor. Only frames addressed to it are counted and logged. A dispense
 * request pays its coins at once while the hopper is enabled: the event counter steps, the coins
 * are added to the dispensed total, and the status reply reports them paid with none remaining.
 * SaveState and RestoreState must write and read fields in the same order.
 */
namespace Dalvidex.Core.Devices;

public sealed class CcTalkHopper : ICcTalkPeripheral
{
    private const byte HostAddress = 1;
    private const byte AckHeader = 0;
    private const byte NakHeader = 5;
    private const int ExchangeHistoryCapacity = 64;
    /// <summary>
    /// The data byte the host sends with the enable request to enable payout; any other value
    /// disables it.
    /// </summary>
    private const byte EnableCode = 165;
    private readonly byte _address;
    private readonly CcTalkPortFrames _frames = new();
    private readonly BoundedHistory<CcTalkExchange> _exchanges = new(ExchangeHistoryCapacity);
    private byte _eventCounter;
    private bool _enabled;
    private byte _lastPaid;

    public CcTalkHopper(int preferredDevice, CabinetHopperIdentity? identity = null)
    {
        if (preferredDevice is < 3 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(preferredDevice), "A ccTalk hopper address must be in the range 3..255.");
        }
        _address = (byte)preferredDevice;
        Identity = identity ?? CabinetHopperCatalog.ForImage(null);
    }

    public CabinetHopperIdentity Identity { get; }
    public IReadOnlyList<CcTalkExchange> Exchanges => _exchanges.Snapshot();
    public long TotalExchangeCount => _exchanges.TotalCount;
    public long ValidRequestCount { get; private set; }
    public long InvalidRequestCount { get; private set; }
    public long CoinsDispensed { get; private set; }

    public byte[]? ReceiveByte(byte value, long cycle, int port = 0)
    {
        byte[]? complete = _frames.Accept(port, value);
        if (complete is null || complete[0] != _address)
        {
            return null;
        }
        bool valid = CcTalkCodec.IsValid(complete);
        if (valid) ValidRequestCount++; else InvalidRequestCount++;
        byte[] response = valid && complete[2] == HostAddress ? HandleRequest(complete) : [];
        _exchanges.Add(new CcTalkExchange(cycle, complete, response));
        return response.Length == 0 ? null : response;
    }

    public void Reset()
    {
        _frames.Reset();
        _exchanges.Clear();
        ValidRequestCount = 0;
        InvalidRequestCount = 0;
        CoinsDispensed = 0;
        _eventCounter = 0;
        _enabled = false;
        _lastPaid = 0;
    }

    private byte[] HandleRequest(byte[] request)
    {
        ReadOnlySpan<byte> data = request.AsSpan(4, request[1]);
        return request[3] switch
        {
            1 => ResetDevice(),
            163 => Reply([0]),
            164 => Enable(data),
            166 => Reply([_eventCounter, 0, _lastPaid, 0]),
            167 => Dispense(data),
            168 => Reply([(byte)CoinsDispensed, (byte)(CoinsDispensed >> 8), (byte)(CoinsDispensed >> 16)]),
            172 => Reply([0]),
            192 => ReplyText(Identity.BuildCode),
            217 => Reply([LowLevelSensorSupported]),
            236 => Reply([0]),
            241 => ReplyText("1.0"),
            242 => Reply(SerialNumber),
            244 => ReplyText(Identity.BuildCode),
            245 => ReplyText(EquipmentCategory),
            246 => ReplyText(Identity.Manufacturer),
            253 => Ack(),
            254 => Ack(),
            _ => CcTalkCodec.Build(HostAddress, _address, NakHeader, [])
        };
    }

    private byte[] ResetDevice()
    {
        // Like the acceptor's reset request, this keeps the counters and the exchange log.
        _enabled = false;
        _eventCounter = 0;
        _lastPaid = 0;
        return Ack();
    }

    private byte[] Enable(ReadOnlySpan<byte> data)
    {
        if (data.Length != 1)
        {
            return CcTalkCodec.Build(HostAddress, _address, NakHeader, []);
        }
        _enabled = data[0] == EnableCode;
        return Ack();
    }

    private byte[] Dispense(ReadOnlySpan<byte> data)
    {
        // The coin count is the last data byte; any security bytes before it are not checked. A
        // disabled hopper refuses.
        if (data.Length == 0 || !_enabled)
        {
            return CcTalkCodec.Build(HostAddress, _address, NakHeader, []);
        }
        _lastPaid = data[^1];
        CoinsDispensed += _lastPaid;
        // The counter wraps from 255 to 1, as the acceptor's does.
        _eventCounter = _eventCounter == byte.MaxValue ? (byte)1 : (byte)(_eventCounter + 1);
        return Reply([_eventCounter]);
    }

    private byte[] Ack() => Reply([]);
    private byte[] ReplyText(string value) => Reply(System.Text.Encoding.ASCII.GetBytes(value));
    private byte[] Reply(ReadOnlySpan<byte> data) => CcTalkCodec.Build(HostAddress, _address, AckHeader, data);

    internal void SaveState(System.IO.BinaryWriter writer)
    {
        State.StateSection.Write(writer, "CCTH");
        writer.Write(_eventCounter);
        writer.Write(_enabled);
        writer.Write(_lastPaid);
        writer.Write(ValidRequestCount);
        writer.Write(InvalidRequestCount);
        writer.Write(CoinsDispensed);
        _frames.SaveState(writer);
    }

    internal void RestoreState(System.IO.BinaryReader reader)
    {
        State.StateSection.Expect(reader, "CCTH");
        _eventCounter = reader.ReadByte();
        _enabled = reader.ReadBoolean();
        _lastPaid = reader.ReadByte();
        ValidRequestCount = reader.ReadInt64();
        InvalidRequestCount = reader.ReadInt64();
        CoinsDispensed = reader.ReadInt64();
        _frames.RestoreState(reader);
        // The exchange history is diagnostic, as for the acceptor.
        _exchanges.Clear();
    }

    public const string EquipmentCategory = "Payout";
    /// <summary>
    /// Level status: the low-level sensor is fitted (bit 4) and reads above its trigger (bit 0
    /// clear).
    /// </summary>
    private const byte LowLevelSensorSupported = 0x10;
    private static readonly byte[] SerialNumber = [0x41, 0xE2, 0x01];
}
