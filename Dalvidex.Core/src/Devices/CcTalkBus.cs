/*
 * Fans every byte written to a ccTalk bus out to all attached peripherals and returns the single
 * answer if one of them gives it. Alongside the peripherals, it assembles the same byte stream
 * into frames itself, so it can record each completed request with whatever response its last byte
 * produced. Counters, census and histories change only in ReceiveByte and RecordFrame. Reset
 * clears all of them together and also resets every peripheral.
 */
namespace Dalvidex.Core.Devices;

public sealed class CcTalkBus : ICcTalkPeripheral
{
    private const int WireHistoryCapacity = 64;
    private const byte NakHeader = 5;
    private readonly IReadOnlyList<ICcTalkPeripheral> _peripherals;
    private readonly CcTalkPortFrames _frames = new();
    private readonly long[] _portByteCounts = new long[3];
    /// <summary>
    /// Keyed by the destination byte and header byte of each valid request; an entry is created on
    /// first sight and holds running totals of heard, answered and refused.
    /// </summary>
    private readonly Dictionary<(byte Address, byte Header), (long Heard, long Answered, long Refused)> _census = new();
    private readonly BoundedHistory<CcTalkExchange> _exchanges = new(WireHistoryCapacity);
    private readonly BoundedHistory<CcTalkExchange> _malformed = new(WireHistoryCapacity);

    public CcTalkBus(params ICcTalkPeripheral[] peripherals)
    {
        ArgumentNullException.ThrowIfNull(peripherals);
        if (peripherals.Length == 0)
        {
            throw new ArgumentException("At least one ccTalk peripheral is required.", nameof(peripherals));
        }
        if (peripherals.Any(peripheral => peripheral is null))
        {
            throw new ArgumentException("ccTalk peripherals cannot contain null.", nameof(peripherals));
        }
        // The array is stored as passed, so the order given is the order in which peripherals see
        // each byte.
        _peripherals = peripherals;
    }

    public long TotalByteCount { get; private set; }
    public long UnclaimedByteCount { get; private set; }
    public long MalformedFrameCount { get; private set; }

    /// <summary>Byte-wire traffic per <c>(address, header)</c> pair, ordered by device address
    /// and command number. <b>Heard</b> counts every checksum-valid frame the bus assembled —
    /// malformed frames are counted separately; <b>answered</b> counts bus responses;
    /// <b>refused</b> counts header-<c>5</c> NAK replies.</summary>
    public IReadOnlyList<CcTalkWireCensus> Census => _census
        .OrderBy(entry => entry.Key.Address)
        .ThenBy(entry => entry.Key.Header)
        .Select(entry => new CcTalkWireCensus(entry.Key.Address, entry.Key.Header,
            entry.Value.Heard, entry.Value.Answered, entry.Value.Refused))
        .ToArray();

    public long RefusedRequestCount { get; private set; }

    public IReadOnlyList<CcTalkExchange> Exchanges => _exchanges.Snapshot();
    public IReadOnlyList<CcTalkExchange> MalformedFrames => _malformed.Snapshot();
    public long UnansweredRequestCount { get; private set; }

    public IReadOnlyList<long> PortByteCounts => _portByteCounts;

    public byte[]? ReceiveByte(byte value, long cycle, int port = 0)
    {
        // The port is validated before it indexes the three per-port counters.
        CcTalkPort.Validate(port);
        TotalByteCount++;
        _portByteCounts[port]++;
        byte[]? complete = _frames.Accept(port, value);
        byte[]? response = null;
        // Every peripheral sees every byte, including bytes it does not answer. At most one may
        // answer; a second answer throws, after the byte counters above were already incremented.
        foreach (ICcTalkPeripheral peripheral in _peripherals)
        {
            byte[]? answer = peripheral.ReceiveByte(value, cycle, port);
            if (answer is not null)
            {
                if (response is not null)
                {
                    throw new InvalidOperationException("Multiple ccTalk peripherals answered one request.");
                }
                response = answer;
            }
        }
        // Counted per byte, so with the acceptor, which answers only on a frame's last byte, every
        // earlier byte of a frame lands here too.
        if (response is null) UnclaimedByteCount++;
        if (complete is not null) RecordFrame(complete, response, cycle);
        return response;
    }

    public void Reset()
    {
        TotalByteCount = 0;
        UnclaimedByteCount = 0;
        MalformedFrameCount = 0;
        UnansweredRequestCount = 0;
        RefusedRequestCount = 0;
        _frames.Reset();
        Array.Clear(_portByteCounts);
        _census.Clear();
        _exchanges.Clear();
        _malformed.Clear();
        foreach (ICcTalkPeripheral peripheral in _peripherals)
        {
            peripheral.Reset();
        }
    }

    private void RecordFrame(byte[] frame, byte[]? response, long cycle)
    {
        if (!CcTalkCodec.IsValid(frame))
        {
            MalformedFrameCount++;
            _malformed.Add(new CcTalkExchange(cycle, frame, []));
            return;
        }
        // A refusal is recognised from the reply's header byte at index 3; the length check keeps
        // a short reply from being read past its end.
        bool refused = response is not null && response.Length >= 4 && response[3] == NakHeader;
        (byte address, byte header) key = (frame[0], frame[3]);
        // A missing key leaves the tuple at its default of zeros, so a first sighting stores heard
        // 1 with answered and refused each 0 or 1.
        _census.TryGetValue(key, out (long heard, long answered, long refused) tally);
        _census[key] = (tally.heard + 1, tally.answered + (response is null ? 0 : 1),
            tally.refused + (refused ? 1 : 0));
        if (response is null) UnansweredRequestCount++;
        if (refused) RefusedRequestCount++;
        _exchanges.Add(new CcTalkExchange(cycle, frame, response ?? []));
    }
}
