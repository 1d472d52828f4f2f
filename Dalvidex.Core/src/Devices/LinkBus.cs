/*
 * Connects ports so that a byte written to one port is queued there and later sent to every other
 * attached port when DeliverPending runs. Ports queue outgoing bytes only once attached to a bus,
 * and keep a capped capture of sent bytes with counters for the host.
 */
namespace Dalvidex.Core.Devices;

/// <summary>Crossbar connecting at least two serial link ports.</summary>
public sealed class LinkBus
{
    private readonly List<LinkPort> _ports = new();
    public IReadOnlyList<LinkPort> Ports => _ports;

    public void Attach(LinkPort port)
    {
        ArgumentNullException.ThrowIfNull(port);
        // Attaching the same port twice is ignored, so it never receives a byte twice.
        if (!_ports.Contains(port))
        {
            _ports.Add(port);
            port.Bus = this;
        }
    }

    public void DeliverPending()
    {
        foreach (var source in _ports)
        {
            // Each source is drained fully before the next; with ports A, B and C, a byte from A
            // goes to B and C, never back to A.
            while (source.TryTakeOutgoing(out byte value))
            {
                foreach (var destination in _ports)
                    if (!ReferenceEquals(destination, source)) destination.Receive(value);
            }
        }
    }
}

/// <summary>
/// Passive serial link endpoint. Firmware byte transfers are observable by the
/// host/test until a second peripheral is connected through LinkBus.
/// </summary>
public sealed class LinkPort : ICcTalkPeripheral
{
    private const int CaptureCapacity = 4_096;
    private readonly List<(long Cycle, byte Value)> _sent = new(CaptureCapacity);
    private readonly Queue<byte> _outbox = new();

    public IReadOnlyList<(long Cycle, byte Value)> Sent => _sent;

    public long SentCount { get; private set; }

    public long LifetimeSentCount { get; private set; }
    public LinkBus? Bus { get; set; }
    public Action<byte>? ReceiveSink { get; set; }
    public long ReceivedCount { get; private set; }
    public void Receive(byte value)
    {
        ReceivedCount++;
        ReceiveSink?.Invoke(value);
    }

    public byte[]? ReceiveByte(byte value, long cycle, int port = 0)
    {
        SentCount++;
        LifetimeSentCount++;
        // Only the first 4,096 sent bytes are captured, while both counts keep rising.
        if (_sent.Count < CaptureCapacity) _sent.Add((cycle, value));
        // Bytes sent before attachment are never queued, so they never reach other ports.
        if (Bus is not null) _outbox.Enqueue(value);
        return null;
    }

    public bool TryTakeOutgoing(out byte value) => _outbox.TryDequeue(out value);

    public void Reset()
    {
        _sent.Clear();
        _outbox.Clear();
        // LifetimeSentCount and ReceivedCount survive a reset.
        SentCount = 0;
    }
}
