/*
 * Models one serial channel whose transmit and receive each take CyclesPerByte CPU cycles. A byte
 * written to the transmit buffer is held while Advance counts down. CompleteTransmission then
 * hands it to the ICcTalkPeripheral, and any reply bytes join a pending queue. Reception moves
 * pending bytes one per byte time into a three-entry FIFO that firmware reads at offset 0x0c.
 * DeliverReceivedByte feeds the same queue from the host. The interrupt callback is re-driven
 * after every Read, Write and Advance, and snapshots carry both queues.
 */
using System.IO;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

/// <summary>Behavioural MCF5206e UART modelling the interrupt and register surface used by the firmware.</summary>
public sealed class Mcf5206eUart
{
    /// <summary>Manual 13.2.6 fixes ck_sys at 40 MHz for the Ux divider formulae.</summary>
    public const int SystemClockHz = 40_000_000;

    public const byte TransmitterReady = 1 << 0;
    public const byte ReceiverReady = 1 << 1;

    private const byte TransmitterEmpty = 1 << 3;
    private const byte ReceiverFifoFull = 1 << 2;
    private const int ReceiverFifoCapacity = 3;
    private const int BitsPerFrame = 10;

    private readonly ICcTalkPeripheral _peripheral;
    private readonly int _port;
    private readonly Action<bool> _interruptRequest;
    /// <summary>
    /// Holds at most ReceiverFifoCapacity bytes; CompleteReception refuses to add a fourth, while
    /// _pendingPeripheralBytes is unbounded.
    /// </summary>
    private readonly Queue<byte> _receiveFifo = new(ReceiverFifoCapacity);
    private readonly Queue<byte> _pendingPeripheralBytes = new();
    private readonly byte[] _modeRegisters = new byte[2];
    /// <summary>
    /// The first mode-register access uses entry 0 and later ones use entry 1, until a
    /// reset-pointer command or Reset sets it back to 0; reads and writes share the same pointer.
    /// </summary>
    private int _modeRegisterIndex;
    private bool _receiverEnabled;
    private bool _transmitterEnabled;
    private byte _clockSelect;
    private byte _interruptMask;
    private byte _baudGeneratorMsb;
    private byte _baudGeneratorLsb;
    private byte _interruptVector = 0x0f;
    private byte? _transmitHoldingByte;
    /// <summary>
    /// Both counters use zero for idle; Advance counts a non-zero value down and completes the
    /// operation when it reaches zero.
    /// </summary>
    private long _transmitCyclesRemaining;
    private long _receiveCyclesRemaining;
    private long _elapsedCycles;

    public Mcf5206eUart(ICcTalkPeripheral peripheral, Action<bool> interruptRequest, int port = 0)
    {
        CcTalkPort.Validate(port);
        _peripheral = peripheral ?? throw new ArgumentNullException(nameof(peripheral));
        _interruptRequest = interruptRequest ?? throw new ArgumentNullException(nameof(interruptRequest));
        _port = port;
    }

    /// <summary>
    /// For example, MSB 0x00 and LSB 0x82 give divisor 130, a baud rate of 40,000,000 / 4160 ≈
    /// 9615, and 130 * 32 * 10 = 41,600 cycles per byte.
    /// </summary>
    public ushort BaudDivisor => unchecked((ushort)((_baudGeneratorMsb << 8) | _baudGeneratorLsb));
    public double BaudRate => BaudDivisor is >= 2 ? SystemClockHz / (32d * BaudDivisor) : 0d;
    /// <summary>
    /// Divisors below 2 give BaudRate 0 and one cycle per byte, so transfers still finish on the
    /// next Advance.
    /// </summary>
    public int CyclesPerByte => BaudDivisor is >= 2 ? checked(BaudDivisor * 32 * BitsPerFrame) : 1;
    /// <summary>
    /// Only the TxRDY and RxRDY bits can raise the line, each gated by the matching bit of the
    /// interrupt mask.
    /// </summary>
    public bool InterruptAsserted => (ReadInterruptStatus() & _interruptMask) != 0;
    public byte InterruptMask => _interruptMask;
    public byte InterruptVector => _interruptVector;
    public byte InterruptStatus => ReadInterruptStatus();
    public byte Status => ReadStatus();
    public bool ReceiverEnabled => _receiverEnabled;
    public long ReceivedByteCount { get; private set; }
    public long ReadByteCount { get; private set; }
    public int PendingByteCount => _pendingPeripheralBytes.Count;

    /// <summary>Host hook that fires when a transmit completes on the wire. Does not touch the device
    /// or emulated time. Null in normal runs.</summary>
    public event Action<byte, long, double>? ByteTransmitted;

    /// <summary>Fires once per byte committed to the UTB, identifying the port sink it belongs to.</summary>
    public Action<byte>? TransmitObserver { get; set; }

    /// <summary>
    /// Reading offset 0x0c removes a byte from the FIFO; unlisted offsets read as zero.
    /// </summary>
    public byte Read(uint offset)
    {
        byte result = offset switch
        {
            0x00 => ReadModeRegister(),
            0x04 => ReadStatus(),
            0x0c => ReadReceiveBuffer(),
            0x10 => 0,
            0x14 => ReadInterruptStatus(),
            0x30 => _interruptVector,
            0x34 => 0,
            _ => 0
        };
        // A buffer read can clear RxRDY, so the line is re-evaluated before returning.
        UpdateInterrupt();
        return result;
    }

    public void Write(uint offset, byte value)
    {
        switch (offset)
        {
            // The pointer moves to entry 1 after the first write and then stays there.
            case 0x00: _modeRegisters[_modeRegisterIndex] = value; _modeRegisterIndex = Math.Min(1, _modeRegisterIndex + 1); break;
            case 0x04: _clockSelect = value; break;
            case 0x08: WriteCommand(value); break;
            case 0x0c: WriteTransmitBuffer(value); break;
            case 0x14: _interruptMask = value; break;
            case 0x18: _baudGeneratorMsb = value; break;
            case 0x1c: _baudGeneratorLsb = value; break;
            case 0x30: _interruptVector = value; break;
        }
        UpdateInterrupt();
    }

    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        // Overflowing the elapsed-cycle total throws rather than wraps.
        _elapsedCycles = checked(_elapsedCycles + cycles);
        // Transmit is handled first. A reply it enqueues starts its receive countdown, and the
        // same cycles are subtracted from it further down in this call.
        if (_transmitCyclesRemaining != 0)
        {
            // Cycles past zero are dropped, so completion events carry the elapsed count at the
            // end of the whole step.
            _transmitCyclesRemaining = Math.Max(0, _transmitCyclesRemaining - cycles);
            if (_transmitCyclesRemaining == 0)
                CompleteTransmission();
        }

        if (_receiveCyclesRemaining != 0)
        {
            _receiveCyclesRemaining = Math.Max(0, _receiveCyclesRemaining - cycles);
            if (_receiveCyclesRemaining == 0)
                CompleteReception();
        }
        UpdateInterrupt();
    }

    public void Reset()
    {
        Array.Clear(_modeRegisters);
        _modeRegisterIndex = 0;
        _receiverEnabled = false;
        _transmitterEnabled = false;
        _clockSelect = 0b1101_1101;
        _interruptMask = 0;
        _baudGeneratorMsb = 0;
        _baudGeneratorLsb = 0;
        _interruptVector = 0x0f;
        _transmitHoldingByte = null;
        _transmitCyclesRemaining = 0;
        _receiveCyclesRemaining = 0;
        _elapsedCycles = 0;
        ReceivedByteCount = 0;
        ReadByteCount = 0;
        _receiveFifo.Clear();
        _pendingPeripheralBytes.Clear();
        UpdateInterrupt();
    }

    private byte ReadModeRegister()
    {
        byte value = _modeRegisters[_modeRegisterIndex];
        _modeRegisterIndex = Math.Min(1, _modeRegisterIndex + 1);
        return value;
    }

    private byte ReadStatus()
    {
        byte status = 0;
        // TxRDY needs an enabled transmitter with no byte held; TxEMP also requires the transmit
        // countdown to have finished.
        if (_transmitterEnabled && _transmitHoldingByte is null)
            status |= TransmitterReady;
        if (_transmitterEnabled && _transmitHoldingByte is null && _transmitCyclesRemaining == 0)
            status |= TransmitterEmpty;
        if (_receiveFifo.Count != 0)
            status |= ReceiverReady;
        if (_receiveFifo.Count == ReceiverFifoCapacity)
            status |= ReceiverFifoFull;
        return status;
    }

    /// <summary>
    /// Only TxRDY and RxRDY appear in the interrupt status.
    /// </summary>
    private byte ReadInterruptStatus() => (byte)(ReadStatus() & 0b11);

    private byte ReadReceiveBuffer()
    {
        // An empty FIFO reads 0xFF and does not count as a read.
        if (_receiveFifo.Count == 0)
            return 0xff;
        ReadByteCount++;
        return _receiveFifo.Dequeue();
    }

    private void WriteCommand(byte value)
    {
        // Bits 6-4 run a misc command before the enable fields. Pattern 001 resets the mode
        // pointer. Pattern 010 disables the receiver and empties the FIFO, leaving pending
        // peripheral bytes queued. Pattern 011 drops the transmitter and any byte in flight.
        // Because the enable fields come after, one write of 0x35 resets the transmitter and then
        // enables both directions.
        switch ((value >> 4) & 0b111)
        {
            case 0b001: _modeRegisterIndex = 0; break;
            case 0b010: _receiverEnabled = false; _receiveFifo.Clear(); break;
            case 0b011:
                _transmitterEnabled = false;
                _transmitHoldingByte = null;
                _transmitCyclesRemaining = 0;
                break;
        }
        // Bits 3-2 and 1-0 enable with 01 and disable with 10; 00 and 11 leave the state
        // unchanged.
        switch ((value >> 2) & 0b11)
        {
            case 0b01: _transmitterEnabled = true; break;
            case 0b10: _transmitterEnabled = false; break;
        }
        switch (value & 0b11)
        {
            // Enabling the receiver starts delivery of any bytes that queued while it was off.
            case 0b01: _receiverEnabled = true; StartPeripheralReception(); break;
            case 0b10: _receiverEnabled = false; break;
        }
    }

    private void WriteTransmitBuffer(byte value)
    {
        // Bytes written while the transmitter is disabled or still busy are silently dropped.
        if (!_transmitterEnabled || _transmitHoldingByte is not null)
            return;
        _transmitHoldingByte = value;
        _transmitCyclesRemaining = CyclesPerByte;
        // TransmitObserver fires when the byte is committed; ByteTransmitted fires later, once its
        // byte time has elapsed.
        TransmitObserver?.Invoke(value);
    }

    private void CompleteTransmission()
    {
        if (_transmitHoldingByte is not { } byteValue)
            return;
        _transmitHoldingByte = null;
        ByteTransmitted?.Invoke(byteValue, _elapsedCycles, BaudRate);
        // The peripheral gets the byte, the cycle and the port; a null reply means nothing to send
        // back.
        byte[]? replies = _peripheral.ReceiveByte(byteValue, _elapsedCycles, _port);
        if (replies is not null)
        {
            foreach (byte reply in replies)
                _pendingPeripheralBytes.Enqueue(reply);
            StartPeripheralReception();
        }
    }

    /// <summary>
    /// Bytes are queued even while the receiver is disabled and wait until it is enabled.
    /// </summary>
    public void DeliverReceivedByte(byte value)
    {
        _pendingPeripheralBytes.Enqueue(value);
        StartPeripheralReception();
    }

    private void StartPeripheralReception()
    {
        // Only one byte is in reception at a time; a running countdown is never restarted.
        if (_receiverEnabled && _receiveCyclesRemaining == 0 && _pendingPeripheralBytes.Count != 0)
            _receiveCyclesRemaining = CyclesPerByte;
    }

    private void CompleteReception()
    {
        // If the receiver was disabled during the countdown, the byte stays pending and no FIFO
        // entry is made.
        if (!_receiverEnabled || _pendingPeripheralBytes.Count == 0)
            return;
        if (_receiveFifo.Count == ReceiverFifoCapacity)
        {
            // A full hardware FIFO holds the completed receiver until firmware reads enough slots.
            _receiveCyclesRemaining = 1;
            return;
        }
        _receiveFifo.Enqueue(_pendingPeripheralBytes.Dequeue());
        ReceivedByteCount++;
        // Chains the next pending byte so a multi-byte reply arrives one byte time apart.
        StartPeripheralReception();
    }

    private void UpdateInterrupt() => _interruptRequest(InterruptAsserted);

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "URT2");

        writer.Write(_modeRegisters[0]);
        writer.Write(_modeRegisters[1]);
        writer.Write(_modeRegisterIndex);
        writer.Write(_receiverEnabled);
        writer.Write(_transmitterEnabled);
        writer.Write(_clockSelect);
        writer.Write(_interruptMask);
        writer.Write(_baudGeneratorMsb);
        writer.Write(_baudGeneratorLsb);
        writer.Write(_interruptVector);
        // Both the presence flag and a value byte are always written, so the snapshot layout does
        // not depend on whether a byte is held.
        writer.Write(_transmitHoldingByte.HasValue);
        writer.Write(_transmitHoldingByte ?? 0);
        writer.Write(_transmitCyclesRemaining);
        writer.Write(_receiveCyclesRemaining);
        writer.Write(_elapsedCycles);

        // A present transceiver answers a byte into the FIFO and then the MCU advances the clock further,
        // so mid-exchange is a routine moment and both queues carry state.
        writer.Write(_receiveFifo.Count);
        foreach (byte value in _receiveFifo)
            writer.Write(value);
        writer.Write(_pendingPeripheralBytes.Count);
        foreach (byte value in _pendingPeripheralBytes)
            writer.Write(value);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "URT2");
        _modeRegisters[0] = reader.ReadByte();
        _modeRegisters[1] = reader.ReadByte();
        _modeRegisterIndex = reader.ReadInt32();
        _receiverEnabled = reader.ReadBoolean();
        _transmitterEnabled = reader.ReadBoolean();
        _clockSelect = reader.ReadByte();
        _interruptMask = reader.ReadByte();
        _baudGeneratorMsb = reader.ReadByte();
        _baudGeneratorLsb = reader.ReadByte();
        _interruptVector = reader.ReadByte();
        bool holding = reader.ReadBoolean();
        byte holdingValue = reader.ReadByte();
        // The value byte is read in either case to keep the stream aligned, and it is used only
        // when the flag is set.
        _transmitHoldingByte = holding ? holdingValue : null;
        _transmitCyclesRemaining = reader.ReadInt64();
        _receiveCyclesRemaining = reader.ReadInt64();
        _elapsedCycles = reader.ReadInt64();

        _receiveFifo.Clear();
        int fifoCount = reader.ReadInt32();
        for (int index = 0; index < fifoCount; index++)
            _receiveFifo.Enqueue(reader.ReadByte());
        _pendingPeripheralBytes.Clear();
        int pendingCount = reader.ReadInt32();
        for (int index = 0; index < pendingCount; index++)
            _pendingPeripheralBytes.Enqueue(reader.ReadByte());
        // Restored status and mask may differ from the live line, so the callback is driven again.
        UpdateInterrupt();
    }
}
