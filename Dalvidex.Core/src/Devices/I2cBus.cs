/*
 * Routes bus conditions from a caller to peripherals registered by seven-bit address. Start clears
 * any selection. Address picks a peripheral from the upper seven bits and the direction from bit
 * 0. WriteByte and ReadByte reach the selected peripheral only in the matching direction, and Stop
 * ends the transaction. Every call is appended to a bounded history with a running sequence number
 * and per-kind counters. Saved state holds only the selection, direction and sequence number, and
 * restoring clears the history and counters.
 */
namespace Dalvidex.Core.Devices;

/// <summary>
/// Bridges the MCF5206e M-Bus master's transfers to seven-bit I2C peripherals.
/// </summary>
public sealed class I2cBus
{
    private const int EventHistoryCapacity = 2_048;
    private readonly Dictionary<byte, II2cSlave> _slaves = new();
    private readonly BoundedHistory<I2cBusEvent> _events = new(EventHistoryCapacity, EventHistoryCapacity);
    private readonly Dictionary<I2cBusEventKind, long> _eventCounts = new();
    /// <summary>
    /// Non-null only after an acknowledged Address, until the next Start, Address miss, Stop or
    /// Reset; _activeAddress is kept even on a NACK so later events still record the target.
    /// </summary>
    private II2cSlave? _activeSlave;
    private byte? _activeAddress;
    private bool _reading;
    private long _sequenceNumber;

    /// <summary>
    /// All retained transactions in chronological order. The buffer keeps the
    /// newest <see cref="EventHistoryCapacity"/> entries.
    /// </summary>
    public IReadOnlyList<I2cBusEvent> Events => _events.Snapshot();

    /// <summary>Total transactions observed since the last <see cref="Reset"/>.</summary>
    public long TotalEventCount => _events.TotalCount;

    /// <summary>Lifetime per-kind counters independent of history compaction.</summary>
    public IReadOnlyDictionary<I2cBusEventKind, long> EventCounts => _eventCounts;

    public IReadOnlyCollection<byte> RegisteredAddresses => _slaves.Keys;

    /// <summary>Optional host hook used by the core composite to mirror device-state changes.</summary>
    public Action<byte, byte>? SlaveReadObserver { get; set; }

    public void Register(byte address, II2cSlave slave)
    {
        // Example: 0x80 is rejected; this keeps keys within the range Address can produce, since a
        // shifted byte is at most 0x7F.
        if (address > 0x7F)
            throw new ArgumentOutOfRangeException(nameof(address), "I2C addresses are seven-bit values.");
        // Registering an existing address replaces its peripheral without stopping the old one.
        _slaves[address] = slave ?? throw new ArgumentNullException(nameof(slave));
    }

    public bool Unregister(byte address) => _slaves.Remove(address);

    public void Start(bool repeated, long cycle)
    {
        // A repeated start drops the selection without calling Stop on the peripheral.
        _activeSlave = null;
        _activeAddress = null;
        _reading = false;
        Record(repeated ? I2cBusEventKind.RepeatedStart : I2cBusEventKind.Start, cycle);
    }

    public bool Address(byte addressByte, long cycle)
    {
        // Example: 0xA1 gives address 0x50 in read mode; 0xA0 gives 0x50 in write mode.
        byte address = (byte)(addressByte >> 1);
        bool reading = (addressByte & 0x01) != 0;
        // A missing address and a peripheral refusing Start both yield a NACK, leaving no
        // peripheral selected.
        bool acknowledged = _slaves.TryGetValue(address, out var slave) && slave.Start(reading);
        _activeSlave = acknowledged ? slave : null;
        _activeAddress = address;
        _reading = reading;
        Record(I2cBusEventKind.Address, cycle, address, addressByte, reading, acknowledged);
        return acknowledged;
    }

    public bool WriteByte(byte value, long cycle)
    {
        // Writes are NACKed without reaching any peripheral when nothing is selected or the
        // transaction was opened for reading.
        bool acknowledged = _activeSlave is not null && !_reading && _activeSlave.WriteByte(value);
        Record(I2cBusEventKind.Write, cycle, _activeAddress, value, false, acknowledged);
        return acknowledged;
    }

    public byte ReadByte(bool acknowledge, long cycle)
    {
        // Without a read-mode selection the bus returns 0xFF, and the observer below is told only
        // about bytes that came from a peripheral.
        byte value = _activeSlave is not null && _reading ? _activeSlave.ReadByte() : (byte)0xFF;
        if (_activeSlave is not null && _reading && _activeAddress is { } activeAddress)
            SlaveReadObserver?.Invoke(activeAddress, value);
        // The recorded acknowledged flag is the caller's ACK/NACK for this byte, not the
        // peripheral's.
        Record(I2cBusEventKind.Read, cycle, _activeAddress, value, true, acknowledge);
        return value;
    }

    public void Stop(long cycle)
    {
        _activeSlave?.Stop();
        _activeSlave = null;
        _activeAddress = null;
        _reading = false;
        Record(I2cBusEventKind.Stop, cycle);
    }

    public void Reset()
    {
        _activeSlave?.Stop();
        _activeSlave = null;
        _activeAddress = null;
        _reading = false;
        _events.Clear();
        _eventCounts.Clear();
        // Registrations are kept, and numbering restarts so the next recorded event gets sequence
        // number 1.
        _sequenceNumber = 0;
    }

    private void Record(
        I2cBusEventKind kind,
        long cycle,
        byte? address = null,
        byte? value = null,
        bool? read = null,
        bool? acknowledged = null)
    {
        // Pre-increment makes the first event after a reset number 1.
        _events.Add(new I2cBusEvent(++_sequenceNumber, cycle, kind, address, value, read, acknowledged));
        _eventCounts.TryGetValue(kind, out long count);
        _eventCounts[kind] = count + 1;
    }

    internal void SaveState(BinaryWriter writer)
    {
        Dalvidex.Core.State.StateSection.Write(writer, "I2CB");
        // The nullable address is stored as a presence flag followed by a byte, 0 when there is
        // none.
        writer.Write(_activeAddress.HasValue); writer.Write(_activeAddress ?? 0);
        writer.Write(_activeSlave is not null); writer.Write(_reading); writer.Write(_sequenceNumber);
    }
    internal void RestoreState(BinaryReader reader)
    {
        Dalvidex.Core.State.StateSection.Expect(reader, "I2CB");
        bool hasAddress = reader.ReadBoolean(); byte address = reader.ReadByte(); bool active = reader.ReadBoolean();
        _activeAddress = hasAddress ? address : null;
        // The peripheral is found again by address, so it is reselected only if that address is
        // registered at restore time.
        _activeSlave = active && hasAddress && _slaves.TryGetValue(address, out var slave) ? slave : null;
        _reading = reader.ReadBoolean(); _sequenceNumber = reader.ReadInt64();
        _events.Clear(); _eventCounts.Clear();
    }
}

/// <summary>
/// One observed I2C transaction or line condition. Start and stop events have
/// no address; bytes carry the requested read/write mode plus ACK/NACK result.
/// </summary>
public sealed record I2cBusEvent(
    long SequenceNumber,
    long Cycle,
    I2cBusEventKind Kind,
    byte? Address = null,
    byte? Value = null,
    bool? Read = null,
    bool? Acknowledged = null);
