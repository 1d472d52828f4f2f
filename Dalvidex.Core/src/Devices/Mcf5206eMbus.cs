/*
 * Emulates an I2C bus master through five registers at offsets 0x1e0-0x1f0, driving an I2cBus.
 * Setting the master bit in MBCR issues a START and marks the next transmitted byte as an address.
 * Writing MBDR in master-transmit mode, or reading it in master-receive mode, queues one byte
 * transfer costing CyclesPerByte(Mfdr) cycles. Advance counts those cycles down, and when they run
 * out CompleteTransfer performs the bus operation, stamped with the exact completion cycle, and
 * sets MCF and MIF. At most one transfer is in flight. The interrupt callback is re-driven with
 * InterruptAsserted after every change that can move MIEN or MIF.
 */
using System.IO;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

/// <summary>MCF5206e MSCL master-I2C state machine with cycle-complete byte transfers and level interrupts.</summary>
public sealed class Mcf5206eMbus
{
    public const long ByteTransferCycles = 3600;
    private const long ClocksPerByte = 9;

    public const byte Enable = 0x80;
    public const byte InterruptEnable = 0x40;
    public const byte Master = 0x20;
    public const byte Transmit = 0x10;
    public const byte TransmitNoAcknowledge = 0x08;
    public const byte RepeatedStart = 0x04;

    public const byte TransferComplete = 0x80;
    public const byte BusBusy = 0x20;
    public const byte ArbitrationLost = 0x10;
    public const byte InterruptFlag = 0x02;
    public const byte ReceiveAcknowledge = 0x01;

    /// <summary>
    /// Indexed only through Mfdr &amp; 0x3f, so every six-bit divider index lands inside the 64
    /// entries.
    /// </summary>
    private static readonly int[] FrequencyDividers =
    {
        20, 22, 24, 26, 28, 30, 34, 40, 28, 32, 36, 40, 44, 48, 56, 68,
        48, 56, 64, 72, 80, 88, 104, 128, 80, 96, 112, 128, 144, 160, 192, 240,
        160, 192, 224, 256, 288, 320, 384, 480, 320, 384, 448, 512, 576, 640, 768, 960,
        640, 768, 896, 1024, 1152, 1280, 1536, 1920, 1280, 1536, 1792, 2048, 2304, 2560, 3072, 3840
    };

    private readonly I2cBus _bus;
    /// <summary>
    /// Receives the new line level every time UpdateInterrupt runs, whether or not it changed.
    /// </summary>
    private readonly Action<bool> _interruptRequest;

    /// <summary>
    /// Non-None while a byte is on the wire; _pendingCycles then counts the cycles left, and
    /// _pendingByte holds the byte captured when the transfer began.
    /// </summary>
    private PendingOperation _pendingOperation;
    private long _pendingCycles;
    private byte _pendingByte;
    /// <summary>
    /// True after a START or repeated START until the address byte completes; it makes the next
    /// MBDR write an address phase instead of a data write.
    /// </summary>
    private bool _addressExpected;

    /// <summary>MADR register value, 7-bit address shifted left with bit zero clear.</summary>
    public byte Madr { get; private set; }

    /// <summary>MFDR register value, six-bit I2C clock divider index.</summary>
    public byte Mfdr { get; private set; }

    /// <summary>MBCR register value, b7=MEN, b6=MIEN, plus MSTA/MTX/TXAK/RSTA bits.</summary>
    public byte Mbcr { get; private set; }

    /// <summary>MBSR register value, b7=MCF, b5=MBB, b4=MAL, b1=MIF, b0=RXAK.</summary>
    public byte Mbsr { get; private set; }

    /// <summary>MBDR register value, transmit/receive byte exchange register.</summary>
    public byte Mbdr { get; private set; }
    public long ElapsedCycles { get; private set; }
    /// <summary>
    /// Asserted only while both MIEN in MBCR and MIF in MBSR are set.
    /// </summary>
    public bool InterruptAsserted => (Mbcr & 0x40) != 0 && (Mbsr & 0x02) != 0;
    public bool TransferInProgress => _pendingOperation != PendingOperation.None;

    /// <summary>Cycles for one byte transfer: nine clocks at the MFDR divider from MCF5206eUM Table 13-3.</summary>
    public static long CyclesPerByte(byte mfdr) => 9L * FrequencyDividers[mfdr & 0x3f];

    public Mcf5206eMbus(I2cBus bus, Action<bool> interruptRequest)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _interruptRequest = interruptRequest ?? throw new ArgumentNullException(nameof(interruptRequest));
        Reset();
    }

    /// <summary>
    /// Reading MBDR is not passive; in master-receive mode it starts the next byte reception.
    /// </summary>
    public byte Read(uint offset) => offset switch
    {
        // MADR reads back address bits one through seven with bit zero clear (MCF5206eUM, Table 13-2).
        MbarRegisters.Madr => Madr,
        MbarRegisters.Mfdr => Mfdr,
        MbarRegisters.Mbcr => Mbcr,
        MbarRegisters.Mbsr => Mbsr,
        MbarRegisters.Mbdr => ReadMbdr(),
        _ => throw new ArgumentOutOfRangeException(nameof(offset))
    };

    public void Write(uint offset, byte value)
    {
        switch (offset)
        {
            // Bit zero is dropped so MADR always holds a shifted 7-bit address.
            case MbarRegisters.Madr: Madr = unchecked((byte)(value & 0xfe)); break;
            case MbarRegisters.Mfdr: Mfdr = unchecked((byte)(value & 0x3f)); break;
            case MbarRegisters.Mbcr: WriteMbcr(value); break;
            case MbarRegisters.Mbsr: WriteMbsr(value); break;
            case MbarRegisters.Mbdr: WriteMbdr(value); break;
            default: throw new ArgumentOutOfRangeException(nameof(offset));
        }
    }

    /// <summary>
    /// If nothing is pending, or the step ends before the transfer does, the cycles are just
    /// counted. Otherwise completion is stamped at the cycle where it actually falls, even when the
    /// step overshoots. For example, with ElapsedCycles at 1000, 180 cycles pending and a step of
    /// 500, the bus sees cycle 1180 and ElapsedCycles ends at 1500. A step exactly equal to
    /// _pendingCycles takes the completion path.
    /// </summary>
    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        if (_pendingOperation == PendingOperation.None || cycles < _pendingCycles)
        {
            ElapsedCycles += cycles;
            if (_pendingOperation != PendingOperation.None)
                _pendingCycles -= cycles;
            return;
        }

        long completionCycle = ElapsedCycles + _pendingCycles;
        ElapsedCycles += cycles;
        CompleteTransfer(completionCycle);
    }

    public void Reset()
    {
        Madr = 0;
        Mfdr = 0;
        Mbcr = 0;
        // Reset status has MCF and RXAK set, meaning idle with no acknowledge.
        Mbsr = 0x81;
        Mbdr = 0;
        ElapsedCycles = 0;
        _pendingOperation = PendingOperation.None;
        _pendingCycles = 0;
        _pendingByte = 0;
        _addressExpected = false;
        // Resetting the module also resets the shared bus and drops the interrupt line.
        _bus.Reset();
        _interruptRequest(false);
    }

    /// <summary>True for the five M-Bus register offsets.</summary>
    public static bool IsRegisterOffset(uint offset) => offset is MbarRegisters.Madr or MbarRegisters.Mfdr or MbarRegisters.Mbcr
        or MbarRegisters.Mbsr or MbarRegisters.Mbdr;

    private void WriteMbcr(byte value)
    {
        bool wasEnabled = (Mbcr & 0x80) != 0;
        bool wasMaster = (Mbcr & 0x20) != 0;
        bool repeatedStart = (value & 0x04) != 0;
        // The low three bits, which include RSTA, are acted on during this write but never stored,
        // so RSTA always reads back as zero.
        byte storedValue = unchecked((byte)(value & 0xf8));
        bool masterAfterWrite = (storedValue & 0x80) != 0;
        bool masterBitAfterWrite = (storedValue & 0x20) != 0;

        // The names say master, but this tests bit 0x80 (MEN). Writing it clear returns the whole
        // module to reset register values and drops any in-flight transfer. A STOP is sent first
        // if the module had been master.
        if (!masterAfterWrite)
        {
            if (wasMaster)
                _bus.Stop(ElapsedCycles);
            Mbcr = 0;
            Mbsr = 0x81;
            _pendingOperation = PendingOperation.None;
            _pendingCycles = 0;
            _addressExpected = false;
            UpdateInterrupt();
            return;
        }

        Mbcr = storedValue;
        // The master bit counts as a rising edge when the module was disabled or not master before
        // this write.
        if ((!wasEnabled || !wasMaster) && masterBitAfterWrite)
        {
            // UT p. 13-8: MSTA 0->1 initiates a START followed by the transfer of the address in MBDR.
            _bus.Start(repeated: false, ElapsedCycles);
            // START marks the bus busy (MBB).
            Mbsr |= 0x20;
            _addressExpected = true;
        }
        else if (wasMaster && masterBitAfterWrite && repeatedStart)
        {
            // UT p. 13-8: MSTA 1->1 with RSTA=1 generates a repeated START while in master mode.
            _bus.Start(repeated: true, ElapsedCycles);
            Mbsr |= 0x20;
            _addressExpected = true;
        }
        else if (wasMaster && !masterBitAfterWrite)
        {
            // UT p. 13-8: MSTA 1->0 generates a STOP and returns the module to slave operation.
            _bus.Stop(ElapsedCycles);
            // STOP clears MBB.
            Mbsr &= unchecked((byte)~0x20);
            _addressExpected = false;
        }

        UpdateInterrupt();
    }

    private void WriteMbsr(byte value)
    {
        // MIF and MAL are write-zero-to-clear status bits in the MCF5206eUM register description, not plain data bits.
        if ((value & 0x02) == 0)
            Mbsr &= unchecked((byte)~0x02);
        if ((value & 0x10) == 0)
            Mbsr &= unchecked((byte)~0x10);
        UpdateInterrupt();
    }

    private void WriteMbdr(byte value)
    {
        Mbdr = value;
        // 0xb0 requires MEN, MSTA and MTX together; otherwise the byte is only stored.
        if ((Mbcr & 0xb0) != 0xb0)
            return;

        // UT p. 13-9: MBDR transmission begins only with MSTA and MTX both set.
        BeginTransfer(_addressExpected ? PendingOperation.Address : PendingOperation.Write, value);
    }

    /// <summary>
    /// Returns the byte already in MBDR and only then starts the next reception, so the first read
    /// after entering receive mode returns stale data; the new byte lands in MBDR when
    /// CompleteTransfer runs.
    /// </summary>
    private byte ReadMbdr()
    {
        byte result = Mbdr;
        if ((Mbcr & 0xa0) == 0xa0 && (Mbcr & 0x10) == 0)
            BeginTransfer(PendingOperation.Read, 0);
        return result;
    }

    private void BeginTransfer(PendingOperation operation, byte value)
    {
        // A second MBDR write during a transfer changes Mbdr but not the byte being sent, and it
        // starts no transfer of its own.
        if (_pendingOperation != PendingOperation.None)
            return;
        _pendingOperation = operation;
        _pendingByte = value;
        _pendingCycles = CyclesPerByte(Mfdr);
        // Clearing MCF shows the transfer as busy until CompleteTransfer sets it again.
        Mbsr &= unchecked((byte)~0x80);
    }

    private void CompleteTransfer(long completionCycle)
    {
        switch (_pendingOperation)
        {
            // The bus's acknowledge result becomes RXAK, and the address phase ends here, so later
            // writes are data.
            case PendingOperation.Address: SetReceivedAcknowledge(_bus.Address(_pendingByte, completionCycle)); _addressExpected = false; break;
            case PendingOperation.Write: SetReceivedAcknowledge(_bus.WriteByte(_pendingByte, completionCycle)); break;
            // The master acknowledges the received byte unless TXAK (0x08) is set in MBCR.
            case PendingOperation.Read: Mbdr = _bus.ReadByte(acknowledge: (Mbcr & 0x08) == 0, completionCycle); break;
        }

        // Table 13-4 distinguishes successful/no-acknowledge transfer from MAL arbitration-loss status,
        // but the MCF5206e model intentionally does not drive the shared bus as a multi-master contender.
        _pendingOperation = PendingOperation.None;
        _pendingCycles = 0;
        // Every completion sets MCF and MIF, whatever the acknowledge outcome.
        Mbsr |= 0x82;
        UpdateInterrupt();
    }

    private void SetReceivedAcknowledge(bool acknowledged)
    {
        // RXAK reads zero when acknowledged and one when not.
        if (acknowledged)
            Mbsr &= unchecked((byte)~0x01);
        else
            Mbsr |= 0x01;
    }

    private void UpdateInterrupt() => _interruptRequest(InterruptAsserted);

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "MBUS");
        writer.Write(Madr);
        writer.Write(Mfdr);
        writer.Write(Mbcr);
        writer.Write(Mbsr);
        writer.Write(Mbdr);
        writer.Write(ElapsedCycles);
        // The enum is stored as an int, and RestoreState rejects values it does not define.
        writer.Write((int)_pendingOperation);
        writer.Write(_pendingCycles);
        writer.Write(_pendingByte);
        writer.Write(_addressExpected);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "MBUS");
        Madr = reader.ReadByte();
        Mfdr = reader.ReadByte();
        Mbcr = reader.ReadByte();
        Mbsr = reader.ReadByte();
        Mbdr = reader.ReadByte();
        ElapsedCycles = reader.ReadInt64();
        int operation = reader.ReadInt32();
        if (!Enum.IsDefined(typeof(PendingOperation), operation))
            throw new StateFormatException($"Machine state carries unknown M-Bus pending operation {operation}.");
        _pendingOperation = (PendingOperation)operation;
        _pendingCycles = reader.ReadInt64();
        _pendingByte = reader.ReadByte();
        _addressExpected = reader.ReadBoolean();
        // The restored MIEN and MIF may differ from the live line, so the callback is driven
        // again.
        UpdateInterrupt();
    }

    private enum PendingOperation { None, Address, Write, Read }
}
