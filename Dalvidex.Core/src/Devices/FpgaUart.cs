/*
 * Models a UART channel on a 40 MHz clock. A data write hands the byte to the owner at once and
 * starts a frame countdown, which Advance runs down before raising transmit-pending. Received
 * bytes queue until ReadData drains them. Every change that may move the interrupt line calls
 * interruptChanged, and InterruptAsserted is true when either direction is both pending and
 * enabled. SaveState and RestoreState carry the control byte, both pending flags and the countdown
 * but not the receive queue, and a restore raises no callback.
 */
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

public sealed record FpgaUartTransmission(int Channel, byte Value, long Cycle, int BaudRate);

public sealed class FpgaUart
{
    public const byte TransmitPending = 0x01;
    public const byte ReceivePending = 0x02;
    public const byte TransmitInterruptEnable = 0x04;
    public const byte ReceiveInterruptEnable = 0x08;
    public const int SystemClockHz = 40_000_000;
    public const int DefaultBaudRate = 9600;
    /// <summary>
    /// Each character takes ten bit times.
    /// </summary>
    private const int BitsPerFrame = 10;

    private readonly Action _interruptChanged;
    private readonly Action<int, byte, int> _transmitted;
    private byte _control;
    private bool _transmitPending;
    private bool _receivePending;
    private long _transmitCyclesRemaining;
    private readonly Queue<byte> _receiveQueue = new();

    /// <param name="interruptChanged">Invoked after anything that changes whether <see cref="InterruptAsserted"/> would report true, so the owner can recompute and surface the wire change.</param>
    /// <param name="transmitted">Invoked with the channel, the transmitted byte and the channel's own baud rate as soon as the guest writes the byte.</param>
    public FpgaUart(int channel, Action interruptChanged, Action<int, byte, int> transmitted, int baudRate = DefaultBaudRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(baudRate);
        Channel = channel;
        BaudRate = baudRate;
        _interruptChanged = interruptChanged ?? throw new ArgumentNullException(nameof(interruptChanged));
        _transmitted = transmitted ?? throw new ArgumentNullException(nameof(transmitted));
        // The transmitter starts idle and ready, so enabling its interrupt asserts the line at
        // once.
        _transmitPending = true;
    }

    public int Channel { get; }
    public int BaudRate { get; }

    /// <summary>
    /// Emulated cycles one <see cref="BitsPerFrame"/>-bit frame takes at this channel's baud rate on the <see cref="SystemClockHz"/>
    /// clock, ceiled so <see cref="Advance"/> never retires one character faster than the wire carries it.
    /// </summary>
    public int CyclesPerByte => checked(SystemClockHz * BitsPerFrame + BaudRate - 1) / BaudRate;

    public bool TransmitterBusy => _transmitCyclesRemaining != 0;

    public bool InterruptAsserted =>
        _transmitPending && (_control & TransmitInterruptEnable) != 0 ||
        _receivePending && (_control & ReceiveInterruptEnable) != 0;

    public byte ReadStatus() =>
        (byte)(_control | (_transmitPending ? TransmitPending : 0) | (_receivePending ? ReceivePending : 0));

    public void WriteControl(byte value)
    {
        var transmitWasEnabled = (_control & TransmitInterruptEnable) != 0;
        // Bits 0 and 1 of a control write acknowledge pending flags and are not stored. Example:
        // writing 0x05 to a cleared control with an idle transmitter clears transmit-pending here
        // and sets it again below, because the enable bit has just turned on.
        _control = (byte)(value & ~(TransmitPending | ReceivePending));
        if ((value & TransmitPending) != 0)
        {
            _transmitPending = false;
        }
        if ((value & ReceivePending) != 0)
        {
            _receivePending = false;
        }

        // Only a rising transmit enable re-raises pending, and only while no frame is in flight.
        if (!transmitWasEnabled && (_control & TransmitInterruptEnable) != 0 && !TransmitterBusy)
        {
            _transmitPending = true;
        }

        // This runs on every control write, whether or not the line changed.
        _interruptChanged();
    }

    public void WriteData(byte value)
    {
        _transmitPending = false;
        // At 9600 baud this is ceil(400,000,000 / 9600) = 41,667 cycles; a write during a frame
        // restarts the countdown.
        _transmitCyclesRemaining = CyclesPerByte;
        // The owner sees the byte before the frame time elapses, and then hears of the cleared
        // pending flag.
        _transmitted(Channel, value, BaudRate);
        _interruptChanged();
    }

    public bool HasReceivedData => _receiveQueue.Count != 0;

    /// <summary>The raw control byte as last written — pending bits are never stored here, they come back live out of <see cref="ReadStatus"/>.</summary>
    public byte ControlBits => _control;
    public bool ReceiveEnabled => (_control & ReceiveInterruptEnable) != 0;
    public bool ReceiveInterruptAsserted => _receivePending && ReceiveEnabled;

    public void Receive(byte value)
    {
        // The queue has no size limit, and pending stays set until ReadData empties it.
        _receiveQueue.Enqueue(value);
        _receivePending = true;
        _interruptChanged();
    }

    /// <summary>
    /// Pops the oldest received byte and clears <see cref="ReceivePending"/> once the queue drains, so a level-sensitive interrupt
    /// line deasserts the way hardware does. Returns 0 with no queue change when nothing has been received.
    /// </summary>
    public byte ReadData()
    {
        // An empty read leaves the flags alone and raises no callback.
        if (_receiveQueue.Count == 0)
        {
            return 0;
        }

        var value = _receiveQueue.Dequeue();
        if (_receiveQueue.Count == 0)
        {
            _receivePending = false;
            _interruptChanged();
        }

        return value;
    }

    /// <summary>
    /// Counts down the frame in flight; once it has fully elapsed, sets <see cref="TransmitPending"/> and notifies the owner.
    /// </summary>
    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        // With no frame in flight Advance does nothing, so pending is raised once per byte.
        if (_transmitCyclesRemaining == 0)
        {
            return;
        }

        // The count is clamped at zero: with 41,667 remaining, Advance(50,000) leaves 0 and raises
        // pending once.
        _transmitCyclesRemaining = Math.Max(0, _transmitCyclesRemaining - cycles);
        if (_transmitCyclesRemaining == 0)
        {
            _transmitPending = true;
            _interruptChanged();
        }
    }

    public void Reset()
    {
        // This matches construction: control cleared, transmitter idle and pending, and the queue
        // empty.
        _control = 0;
        _transmitPending = true;
        _receivePending = false;
        _transmitCyclesRemaining = 0;
        _receiveQueue.Clear();
        _interruptChanged();
    }

    internal void SaveState(BinaryWriter writer)
    {
        // The order here must match RestoreState.
        StateSection.Write(writer, "FUAR");
        writer.Write(_control);
        writer.Write(_transmitPending);
        writer.Write(_receivePending);
        writer.Write(_transmitCyclesRemaining);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "FUAR");
        _control = reader.ReadByte();
        _transmitPending = reader.ReadBoolean();
        _receivePending = reader.ReadBoolean();
        _transmitCyclesRemaining = reader.ReadInt64();
    }
}
