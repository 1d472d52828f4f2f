/*
 * Emulates an ATA task-file device on top of a block device with 512-byte sectors, driven entirely
 * by the host's Read and Write calls on register offsets. Writing the command register runs
 * ExecuteCommand. It latches the sector count and the 28-bit LBA, logs the command, and then
 * starts identify, a PIO read, a PIO write or a no-data completion, or aborts the command. PIO
 * data moves through one shared 512-byte buffer one 16-bit word at a time. CompleteSector advances
 * the address and count registers, loads or flushes the next sector, and raises the interrupt that
 * a status read clears. SaveState and RestoreState must keep the same field order.
 */
using Dalvidex.Core.Memory;
using Dalvidex.Core.Storage;

namespace Dalvidex.Core.Devices;

/// <summary>
/// A 16-bit ATA command-block device wired to an on-board Compact Flash card.
/// CF in True IDE mode implements the classic ATA task-file registers.
/// </summary>
public sealed class AtaDevice
{
    /// <summary>
    /// Status bits are combined by OR: a sector waiting for the host reads as 0x40|0x08 = 0x48, and
    /// a failed command reads as 0x41.
    /// </summary>
    public const byte StatusBusy = 0x80;
    public const byte StatusDeviceReady = 0x40;
    public const byte StatusDataRequest = 0x08;
    public const byte StatusError = 0x01;
    /// <summary>
    /// FailCommand writes this to the error register for every aborted command: an unknown opcode,
    /// a range beyond the card, or CHS addressing.
    /// </summary>
    public const byte ErrorAbortedCommand = 0x04;

    private const int SectorSize = 512;
    /// <summary>
    /// This is the most entries each event queue keeps. EnqueueBounded drops the oldest entry once
    /// a queue is full, while the Total counters keep counting past it.
    /// </summary>
    private const int LogCapacity = 4096;
    /// <summary>
    /// FirstReadLbas holds at most the first 32 distinct sectors ever read. Later first reads still
    /// count in SectorReadCounts but are not listed.
    /// </summary>
    private const int FirstReadLbaCapacity = 32;

    private readonly IBlockDevice _blockDevice;
    private readonly Queue<AtaCommandEvent> _commands = new(LogCapacity);
    private readonly Queue<AtaCommandEvent> _unknownCommands = new(LogCapacity);
    private readonly Queue<AtaSectorTransferEvent> _sectorTransfers = new(LogCapacity);
    private readonly Queue<DeviceAccessEvent> _registerWrites = new(LogCapacity);
    private readonly Queue<AtaDiagnosticEvent> _diagnostics = new(LogCapacity);
    private readonly Dictionary<uint, long> _sectorReadCounts = new();
    private readonly List<uint> _firstReadLbas = new(FirstReadLbaCapacity);
    /// <summary>
    /// Identify, read and write all use this one buffer for the sector being drained or filled, so
    /// only one data phase can be open at a time.
    /// </summary>
    private readonly byte[] _dataBuffer = new byte[SectorSize];
    private long _commandSequence;
    private long _transferSequence;
    private long _registerSequence;
    private long _diagnosticSequence;

    private byte _error;
    private byte _feature;
    private byte _sectorCount;
    private byte _lbaLow;
    private byte _lbaMid;
    private byte _lbaHigh;
    private byte _device;
    private byte _status;
    private byte _deviceControl;
    /// <summary>
    /// Byte offset of the next data word in _dataBuffer, stepping by 2 from 0. Reaching 512 ends
    /// the sector.
    /// </summary>
    private int _dataIndex;
    /// <summary>
    /// Sectors still to move in the current command, from 1 to 256. The sector count register is
    /// rewritten from this value after each sector.
    /// </summary>
    private int _remainingSectors;
    /// <summary>
    /// Status reads left before _status switches from busy to _statusAfterBusy. Zero means no
    /// switch is pending.
    /// </summary>
    private int _busyStatusReadsRemaining;
    private byte _statusAfterBusy;
    private uint _currentLba;
    /// <summary>
    /// Null when no PIO data phase is open. The data port moves words only when this matches the
    /// access direction and DRQ is set.
    /// </summary>
    private AtaTransferDirection? _activeTransfer;
    /// <summary>
    /// Marks the identify data phase, so that CompleteSector ends it after one sector without
    /// logging a transfer or counting a read.
    /// </summary>
    private bool _identifyTransfer;

    public AtaDevice(IBlockDevice blockDevice)
    {
        // The buffer and the word loop are fixed at 512 bytes, so any other sector size is
        // rejected here rather than producing partial sectors.
        _blockDevice = blockDevice ?? throw new ArgumentNullException(nameof(blockDevice));
        if (blockDevice.SectorSize != SectorSize)
        {
            throw new ArgumentException("ATA device requires 512-byte sectors.", nameof(blockDevice));
        }

        ResetState(preserveDeviceControl: false);
    }

    public byte Status => _status;

    public bool InterruptPending { get; private set; }

    /// <summary>
    /// This is bit 0x02 of device control. While it is set, RaiseInterrupt leaves InterruptPending
    /// false, and WriteDeviceControl clears an interrupt that is already pending.
    /// </summary>
    public bool InterruptsDisabled => (_deviceControl & 0x02) != 0;

    /// <summary>
    /// Each log property copies its queue into a new array, so callers get a snapshot that later
    /// device activity leaves unchanged.
    /// </summary>
    public IReadOnlyList<AtaCommandEvent> Commands => _commands.ToArray();

    public long TotalCommandCount => _commandSequence;

    public IReadOnlyList<AtaCommandEvent> UnknownCommands => _unknownCommands.ToArray();

    public long TotalUnknownCommandCount { get; private set; }

    public IReadOnlyList<AtaSectorTransferEvent> SectorTransfers => _sectorTransfers.ToArray();

    public long TotalSectorTransferCount => _transferSequence;

    public IReadOnlyList<DeviceAccessEvent> RegisterWrites => _registerWrites.ToArray();

    public long TotalRegisterWriteCount => _registerSequence;

    public IReadOnlyList<AtaDiagnosticEvent> Diagnostics => _diagnostics.ToArray();

    public long TotalDiagnosticCount => _diagnosticSequence;

    /// <summary>
    /// Unlike the logs, this exposes the live dictionary, so its contents keep changing as further
    /// sectors are read.
    /// </summary>
    public IReadOnlyDictionary<uint, long> SectorReadCounts => _sectorReadCounts;

    public IReadOnlyList<uint> FirstReadLbas => _firstReadLbas;

    public IBlockDevice BlockDevice => _blockDevice;

    /// <summary>
    /// A byte access returns a register in bits 0–7, and a 16-bit access returns it in bits 8–15.
    /// Only the data register yields a full word.
    /// </summary>
    public uint Read(uint offset, int width)
    {
        if (width is not (1 or 2))
        {
            RecordDiagnostic($"Unsupported ATA read width {width} at +0x{offset:X2}.");
            return 0;
        }

        if (offset == AtaRegisters.Data)
        {
            if (width != 2)
            {
                RecordDiagnostic("ATA data register was read with an 8-bit access.");
                // The 0xFF reply leaves _dataIndex unchanged, so an 8-bit access never advances a
                // transfer.
                return 0xFF;
            }

            return ReadDataWord();
        }

        // Reading StatusOrCommand acknowledges the interrupt, while AlternateStatus leaves it
        // pending. Both advance the transient-busy countdown.
        byte register = offset switch
        {
            AtaRegisters.ErrorOrFeature => _error,
            AtaRegisters.SectorCount => _sectorCount,
            AtaRegisters.LbaLow => _lbaLow,
            AtaRegisters.LbaMid => _lbaMid,
            AtaRegisters.LbaHigh => _lbaHigh,
            AtaRegisters.Device => _device,
            AtaRegisters.StatusOrCommand => ReadStatus(clearInterrupt: true),
            AtaRegisters.AlternateStatus => ReadStatus(clearInterrupt: false),
            _ => ReadUnknownRegister(offset),
        };

        // Example: _lbaMid 0x12 read with width 2 returns 0x1200.
        return width == 1 ? register : (uint)register << 8;
    }

    public void Write(uint offset, int width, uint value)
    {
        // Logging happens before the width checks, so rejected accesses still appear in
        // RegisterWrites.
        RecordRegisterWrite(offset, width, value);

        if (width is not (1 or 2))
        {
            RecordDiagnostic($"Unsupported ATA write width {width} at +0x{offset:X2}.");
            return;
        }

        if (offset == AtaRegisters.Data)
        {
            if (width != 2)
            {
                RecordDiagnostic("ATA data register was written with an 8-bit access.");
                return;
            }

            WriteDataWord((ushort)value);
            return;
        }

        // This mirrors Read: writing 0x0500 with width 2 stores 0x05.
        byte register = width == 1 ? (byte)value : (byte)(value >> 8);
        switch (offset)
        {
            case AtaRegisters.ErrorOrFeature:
                _feature = register;
                break;
            case AtaRegisters.SectorCount:
                _sectorCount = register;
                break;
            case AtaRegisters.LbaLow:
                _lbaLow = register;
                break;
            case AtaRegisters.LbaMid:
                _lbaMid = register;
                break;
            case AtaRegisters.LbaHigh:
                _lbaHigh = register;
                break;
            case AtaRegisters.Device:
                _device = register;
                // The value is kept and only logged here. A later read or write command aborts in
                // ValidateLbaTransfer while bit 0x40 stays clear.
                if ((_device & 0x40) == 0)
                {
                    RecordDiagnostic($"CHS mode selected by device/head write 0x{_device:X2}; translation is unimplemented.");
                }

                break;
            case AtaRegisters.StatusOrCommand:
                // The command runs at once, using whatever count, LBA and device values were
                // latched by earlier writes.
                ExecuteCommand(register);
                break;
            case AtaRegisters.DeviceControlOrAltStatus:
                WriteDeviceControl(register);
                break;
            default:
                RecordDiagnostic($"Write to unknown ATA register +0x{offset:X2}: 0x{register:X2}.");
                break;
        }
    }

    private byte ReadStatus(bool clearInterrupt)
    {
        if (clearInterrupt)
        {
            InterruptPending = false;
        }

        byte result = _status;
        // The busy value is still returned, and the next read sees the new status. After
        // BeginTransientBusy(0x48), the first read returns 0x80 and the second returns 0x48.
        if (_busyStatusReadsRemaining > 0 && --_busyStatusReadsRemaining == 0)
        {
            _status = _statusAfterBusy;
        }

        return result;
    }

    private byte ReadUnknownRegister(uint offset)
    {
        RecordDiagnostic($"Read from unknown ATA register +0x{offset:X2}.");
        return 0;
    }

    private ushort ReadDataWord()
    {
        // Words are refused after the last sector or during a transient busy. The refused read
        // returns 0xFFFF and changes nothing.
        if (_activeTransfer != AtaTransferDirection.Read || (_status & StatusDataRequest) == 0)
        {
            RecordDiagnostic("ATA data word read while no PIO-in transfer was ready.");
            return 0xFFFF;
        }

        // The byte at the even offset becomes the high half: buffer bytes 0x12, 0x34 read as
        // 0x1234.
        ushort value = (ushort)((_dataBuffer[_dataIndex] << 8) | _dataBuffer[_dataIndex + 1]);
        _dataIndex += 2;

        if (_dataIndex == SectorSize)
        {
            CompleteSector(AtaTransferDirection.Read);
        }

        return value;
    }

    private void WriteDataWord(ushort value)
    {
        if (_activeTransfer != AtaTransferDirection.Write || (_status & StatusDataRequest) == 0)
        {
            RecordDiagnostic("ATA data word written while no PIO-out transfer was ready.");
            return;
        }

        _dataBuffer[_dataIndex] = (byte)(value >> 8);
        _dataBuffer[_dataIndex + 1] = (byte)value;
        _dataIndex += 2;

        if (_dataIndex == SectorSize)
        {
            // The card is written only after all 256 words of a sector arrive. A command abandoned
            // mid-sector leaves that sector on the card unchanged.
            _blockDevice.WriteSector(_currentLba, _dataBuffer);
            CompleteSector(AtaTransferDirection.Write);
        }
    }

    private void ExecuteCommand(byte opcode)
    {
        // These resets let a command written in the middle of a transfer abandon the old transfer
        // instead of mixing state.
        InterruptPending = false;
        _status = StatusBusy;
        _error = 0;
        _activeTransfer = null;
        _identifyTransfer = false;
        _busyStatusReadsRemaining = 0;
        _dataIndex = 0;
        // A count of 0 requests 256 sectors, so the range is 1 to 256.
        _remainingSectors = _sectorCount == 0 ? 256 : _sectorCount;
        // The start address is captured before dispatch. Device 0xE1 with LBA bytes 0x23, 0x45,
        // 0x67 gives 0x01234567, and identify later overrides it with 0.
        _currentLba = CurrentLba();

        var command = new AtaCommandEvent(
            ++_commandSequence,
            opcode,
            CommandName(opcode),
            _remainingSectors,
            _currentLba,
            _device);
        // Commands are logged before dispatch, so aborted and unknown commands also appear in
        // Commands. Unknown ones are added to UnknownCommands as well.
        EnqueueBounded(_commands, command);

        switch (opcode)
        {
            case AtaCommands.Identify:
                BeginIdentify();
                break;
            case AtaCommands.Read:
            case AtaCommands.ReadRetry:
                BeginRead();
                break;
            case AtaCommands.Write:
            case AtaCommands.WriteRetry:
                BeginWrite();
                break;
            // Every opcode from Recalibrate through 0x1F completes at once with no data phase,
            // matching the single name that CommandName gives this range.
            case >= AtaCommands.Recalibrate and <= 0x1F:
            case AtaCommands.InitializeDeviceParameters:
            case AtaCommands.SetFeatures:
                CompleteNoDataCommand();
                break;
            default:
                EnqueueBounded(_unknownCommands, command);
                TotalUnknownCommandCount++;
                RecordDiagnostic($"Unsupported ATA command 0x{opcode:X2}; returning ERR|ABRT.");
                FailCommand(ErrorAbortedCommand);
                break;
        }
    }

    /// <summary>
    /// Builds one sector in _dataBuffer and opens a read-direction phase for it, ignoring the
    /// latched count, LBA and CHS/LBA bit.
    /// </summary>
    private void BeginIdentify()
    {
        Array.Clear(_dataBuffer);
        SetIdentifyWord(0, 0x0040);
        SetIdentifyWord(1, 1024);
        SetIdentifyWord(3, 16);
        SetIdentifyWord(6, 63);
        SetIdentifyWord(47, 0x8001);
        SetIdentifyWord(49, 0x0200);
        SetIdentifyWord(53, 0x0007);
        SetIdentifyWord(54, 1024);
        SetIdentifyWord(55, 16);
        SetIdentifyWord(56, 63);
        // Words 1, 3 and 6 multiply to 1024 × 16 × 63 = 1,032,192, so words 57–58 are clamped to
        // that geometry while words 60–61 carry the full count. A 2,000,000-sector card reports
        // 1,032,192 and 2,000,000.
        uint chs = Math.Min(_blockDevice.SectorCount, 1_032_192);
        // Each 32-bit value is split with its low half in the first word.
        SetIdentifyWord(57, (ushort)chs);
        SetIdentifyWord(58, (ushort)(chs >> 16));
        SetIdentifyWord(60, (ushort)_blockDevice.SectorCount);
        SetIdentifyWord(61, (ushort)(_blockDevice.SectorCount >> 16));
        // Words 27 to 46 hold this text padded to 40 characters.
        SetIdentifyString(27, 20, "DALVIDEX CF CARD");

        _remainingSectors = 1;
        _currentLba = 0;
        _dataIndex = 0;
        _activeTransfer = AtaTransferDirection.Read;
        _identifyTransfer = true;
        _status = StatusDeviceReady | StatusDataRequest;
        RaiseInterrupt();
    }

    private void BeginRead()
    {
        _identifyTransfer = false;
        if (!ValidateLbaTransfer())
        {
            return;
        }

        // The first sector is loaded before the interrupt, so data is ready as soon as the host
        // sees DRQ.
        LoadReadSector();
    }

    private void BeginWrite()
    {
        _identifyTransfer = false;
        if (!ValidateLbaTransfer())
        {
            return;
        }

        Array.Clear(_dataBuffer);
        _dataIndex = 0;
        _activeTransfer = AtaTransferDirection.Write;
        // The out phase opens with DRQ set and no busy period, so the host may send the first
        // sector immediately.
        _status = StatusDeviceReady | StatusDataRequest;
        RaiseInterrupt();
    }

    /// <summary>
    /// Checks happen before any sector moves, so a rejected command never transfers part of its
    /// range.
    /// </summary>
    private bool ValidateLbaTransfer()
    {
        if ((_device & 0x40) == 0)
        {
            RecordDiagnostic($"ATA command requested CHS translation with device/head 0x{_device:X2}; aborting.");
            FailCommand(ErrorAbortedCommand);
            return false;
        }

        // The sum is taken in 64 bits. On a 1000-sector card, LBA 990 with count 16 gives 1006 >
        // 1000, so the command aborts.
        if ((ulong)_currentLba + (uint)_remainingSectors > _blockDevice.SectorCount)
        {
            RecordDiagnostic($"ATA transfer LBA {_currentLba} count {_remainingSectors} exceeds card capacity {_blockDevice.SectorCount}.");
            FailCommand(ErrorAbortedCommand);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Called only when the previous sector is fully drained, so the buffer always holds the sector
    /// at _currentLba.
    /// </summary>
    private void LoadReadSector()
    {
        _blockDevice.ReadSector(_currentLba, _dataBuffer);
        _dataIndex = 0;
        _activeTransfer = AtaTransferDirection.Read;
        _status = StatusDeviceReady | StatusDataRequest;
        RaiseInterrupt();
    }

    /// <summary>
    /// Ends one sector of a data phase: logs it, updates the counters and registers, and then
    /// either finishes the command or prepares the next sector.
    /// </summary>
    private void CompleteSector(AtaTransferDirection direction)
    {
        if (_identifyTransfer)
        {
            _identifyTransfer = false;
            _remainingSectors = 0;
            _activeTransfer = null;
            _status = StatusDeviceReady;
            RaiseInterrupt();
            return;
        }

        EnqueueBounded(
            _sectorTransfers,
            new AtaSectorTransferEvent(++_transferSequence, _currentLba, direction));
        if (direction == AtaTransferDirection.Read)
        {
            // TryGetValue leaves count at 0 for an unseen LBA, which marks this as that sector's
            // first read.
            _sectorReadCounts.TryGetValue(_currentLba, out long count);
            _sectorReadCounts[_currentLba] = count + 1;
            if (count == 0 && _firstReadLbas.Count < FirstReadLbaCapacity)
            {
                _firstReadLbas.Add(_currentLba);
            }
        }

        // The registers track progress: after a 4-sector read from LBA 100, the host reads back
        // LBA 104 and count 0.
        _remainingSectors--;
        _currentLba++;
        SetCurrentLba(_currentLba);
        _sectorCount = (byte)_remainingSectors;
        _dataIndex = 0;

        if (_remainingSectors == 0)
        {
            _activeTransfer = null;
            // Writes end with one busy status read before ready, while reads go straight to ready.
            // Both raise the interrupt.
            if (direction == AtaTransferDirection.Write)
            {
                BeginTransientBusy(StatusDeviceReady);
            }
            else
            {
                _status = StatusDeviceReady;
            }

            RaiseInterrupt();
            return;
        }

        if (direction == AtaTransferDirection.Read)
        {
            LoadReadSector();
        }
        else
        {
            Array.Clear(_dataBuffer);
            // Between write sectors the host sees one busy status read and then DRQ. The interrupt
            // is raised now, while status still shows busy.
            BeginTransientBusy(StatusDeviceReady | StatusDataRequest);
            RaiseInterrupt();
        }
    }

    /// <summary>
    /// Busy ends only through status reads, not elapsed time. A host that never reads status keeps
    /// seeing busy, and the data port keeps refusing words.
    /// </summary>
    private void BeginTransientBusy(byte statusAfterBusy)
    {
        _status = StatusBusy;
        _statusAfterBusy = statusAfterBusy;
        _busyStatusReadsRemaining = 1;
    }

    private void CompleteNoDataCommand()
    {
        _status = StatusDeviceReady;
        RaiseInterrupt();
    }

    /// <summary>
    /// Only the data phase is closed here. The count and address registers keep their latched
    /// values.
    /// </summary>
    private void FailCommand(byte error)
    {
        _error = error;
        _status = StatusDeviceReady | StatusError;
        _activeTransfer = null;
        RaiseInterrupt();
    }

    /// <summary>
    /// The new value is stored before the reset so ResetState preserves it, including bit 0x04
    /// itself. Every further write with that bit set resets again.
    /// </summary>
    private void WriteDeviceControl(byte value)
    {
        _deviceControl = value;
        if (InterruptsDisabled)
        {
            InterruptPending = false;
        }

        if ((value & 0x04) != 0)
        {
            ResetState(preserveDeviceControl: true);
        }
    }

    /// <summary>
    /// Sets the task-file registers to fixed post-reset values and drops any transfer and pending
    /// interrupt. Logs, counters and card contents are untouched.
    /// </summary>
    private void ResetState(bool preserveDeviceControl)
    {
        byte preservedControl = preserveDeviceControl ? _deviceControl : (byte)0;
        _error = 0x01;
        _feature = 0;
        _sectorCount = 1;
        _lbaLow = 1;
        _lbaMid = 0;
        _lbaHigh = 0;
        _device = 0;
        _status = StatusDeviceReady;
        _deviceControl = preservedControl;
        _dataIndex = 0;
        _remainingSectors = 0;
        _busyStatusReadsRemaining = 0;
        _statusAfterBusy = StatusDeviceReady;
        _currentLba = 0;
        _activeTransfer = null;
        _identifyTransfer = false;
        InterruptPending = false;
        Array.Clear(_dataBuffer);
    }

    /// <summary>
    /// Joins the device register's low nibble with three LBA bytes into a 28-bit address, at most
    /// 0x0FFFFFFF.
    /// </summary>
    private uint CurrentLba()
    {
        return (uint)(_device & 0x0F) << 24
            | (uint)_lbaHigh << 16
            | (uint)_lbaMid << 8
            | _lbaLow;
    }

    private void SetCurrentLba(uint lba)
    {
        _lbaLow = (byte)lba;
        _lbaMid = (byte)(lba >> 8);
        _lbaHigh = (byte)(lba >> 16);
        // The device register's upper nibble, which includes the LBA bit, is kept, and only
        // address bits 24–27 are replaced.
        _device = (byte)((_device & 0xF0) | ((lba >> 24) & 0x0F));
    }

    /// <summary>
    /// Word n occupies bytes 2n and 2n+1, with the low byte first.
    /// </summary>
    private void SetIdentifyWord(int wordIndex, ushort value)
    {
        _dataBuffer[wordIndex * 2] = (byte)value;
        _dataBuffer[wordIndex * 2 + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// Packs two characters per word, the first in the high byte, and space-pads to wordCount × 2
    /// characters. Any characters beyond that are not stored.
    /// </summary>
    private void SetIdentifyString(int firstWord, int wordCount, string value)
    {
        string padded = value.PadRight(wordCount * 2);
        for (int i = 0; i < wordCount; i++)
        {
            ushort word = (ushort)((padded[i * 2] << 8) | padded[i * 2 + 1]);
            SetIdentifyWord(firstWord + i, word);
        }
    }

    /// <summary>
    /// With interrupts disabled the event is not latched, so clearing bit 0x02 later does not raise
    /// it.
    /// </summary>
    private void RaiseInterrupt()
    {
        if (!InterruptsDisabled)
        {
            InterruptPending = true;
        }
    }

    private static string CommandName(byte opcode) => opcode switch
    {
        >= AtaCommands.Recalibrate and <= 0x1F => "RECALIBRATE",
        AtaCommands.Identify => "IDENTIFY DEVICE",
        AtaCommands.InitializeDeviceParameters => "INITIALIZE DEVICE PARAMETERS",
        AtaCommands.Read or AtaCommands.ReadRetry => "READ SECTORS",
        AtaCommands.Write or AtaCommands.WriteRetry => "WRITE SECTORS",
        AtaCommands.SetFeatures => "SET FEATURES",
        _ => "UNKNOWN",
    };

    private void RecordRegisterWrite(uint offset, int width, uint value)
    {
        // The logged value is cut to the access width. Any other width logs the raw value.
        uint masked = width switch
        {
            1 => value & 0xFF,
            2 => value & 0xFFFF,
            _ => value,
        };

        EnqueueBounded(
            _registerWrites,
            new DeviceAccessEvent(
                ++_registerSequence,
                offset,
                width,
                AccessDirection.Write,
                masked,
                0));
    }

    private void RecordDiagnostic(string message)
    {
        EnqueueBounded(
            _diagnostics,
            new AtaDiagnosticEvent(++_diagnosticSequence, message));
    }

    /// <summary>
    /// Drops the oldest entry first, so each queue never exceeds LogCapacity.
    /// </summary>
    private static void EnqueueBounded<T>(Queue<T> queue, T value)
    {
        if (queue.Count == LogCapacity)
        {
            queue.Dequeue();
        }

        queue.Enqueue(value);
    }

    /// <summary>
    /// The write order here defines the snapshot layout and must match RestoreState field for
    /// field.
    /// </summary>
    internal void SaveState(BinaryWriter writer)
    {
        Dalvidex.Core.State.StateSection.Write(writer, "ATA0");
        // The length prefix lets RestoreState reject a snapshot taken with a different buffer
        // size.
        writer.Write(_dataBuffer.Length);
        writer.Write(_dataBuffer);
        writer.Write(_error);
        writer.Write(_feature);
        writer.Write(_sectorCount);
        writer.Write(_lbaLow);
        writer.Write(_lbaMid);
        writer.Write(_lbaHigh);
        writer.Write(_device);
        writer.Write(_status);
        writer.Write(_deviceControl);
        writer.Write(_dataIndex);
        writer.Write(_remainingSectors);
        writer.Write(_busyStatusReadsRemaining);
        writer.Write(_statusAfterBusy);
        writer.Write(_currentLba);
        // A null transfer is written as false plus the Read tag, so RestoreState's enum check
        // always sees a defined value.
        writer.Write(_activeTransfer is not null);
        writer.Write((int)(_activeTransfer ?? AtaTransferDirection.Read));
        writer.Write(_identifyTransfer);
        writer.Write(InterruptPending);
        // The sequence counters are saved although the logs are not, so event numbering continues
        // after a restore.
        writer.Write(_commandSequence);
        writer.Write(_transferSequence);
        writer.Write(_registerSequence);
        writer.Write(_diagnosticSequence);
        writer.Write(TotalUnknownCommandCount);
        // Only an in-memory card carries a write overlay; the restoring
        // host must have the same kind of card.
        writer.Write(_blockDevice is MemoryBlockDevice);
        (_blockDevice as MemoryBlockDevice)?.SaveState(writer);
    }

    internal void RestoreState(BinaryReader reader)
    {
        Dalvidex.Core.State.StateSection.Expect(reader, "ATA0");
        // A mismatched length is rejected before ReadBytes runs, so a bad prefix never drives a
        // large read.
        int bufferLength = reader.ReadInt32();
        if (bufferLength != _dataBuffer.Length)
        {
            throw new Dalvidex.Core.State.StateFormatException(
                $"Machine state carries a {bufferLength}-byte ATA sector buffer; this build " +
                $"uses {_dataBuffer.Length} bytes.");
        }

        byte[] buffer = reader.ReadBytes(bufferLength);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // read is caught here.
        if (buffer.Length != bufferLength)
        {
            throw new EndOfStreamException();
        }

        buffer.CopyTo(_dataBuffer, 0);
        _error = reader.ReadByte();
        _feature = reader.ReadByte();
        _sectorCount = reader.ReadByte();
        _lbaLow = reader.ReadByte();
        _lbaMid = reader.ReadByte();
        _lbaHigh = reader.ReadByte();
        _device = reader.ReadByte();
        _status = reader.ReadByte();
        _deviceControl = reader.ReadByte();
        _dataIndex = reader.ReadInt32();
        _remainingSectors = reader.ReadInt32();
        _busyStatusReadsRemaining = reader.ReadInt32();
        _statusAfterBusy = reader.ReadByte();
        _currentLba = reader.ReadUInt32();
        bool hasActiveTransfer = reader.ReadBoolean();
        int transferTag = reader.ReadInt32();
        // The tag is checked even when no transfer is active, because SaveState always writes a
        // defined tag.
        if (!Enum.IsDefined(typeof(AtaTransferDirection), transferTag))
        {
            throw new Dalvidex.Core.State.StateFormatException(
                $"Machine state carries unknown ATA transfer direction {transferTag}.");
        }

        _activeTransfer = hasActiveTransfer ? (AtaTransferDirection)transferTag : null;
        _identifyTransfer = reader.ReadBoolean();
        InterruptPending = reader.ReadBoolean();
        _commandSequence = reader.ReadInt64();
        _transferSequence = reader.ReadInt64();
        _registerSequence = reader.ReadInt64();
        _diagnosticSequence = reader.ReadInt64();
        TotalUnknownCommandCount = reader.ReadInt64();
        // The overlay flag must match this machine's card: either mismatch throws.
        if (reader.ReadBoolean())
        {
            if (_blockDevice is not MemoryBlockDevice card)
            {
                throw new Dalvidex.Core.State.StateFormatException(
                    "Machine state carries a CompactFlash write overlay but this machine has no in-memory card.");
            }

            card.RestoreState(reader);
        }
        else if (_blockDevice is MemoryBlockDevice)
        {
            throw new Dalvidex.Core.State.StateFormatException(
                "Machine state carries no CompactFlash write overlay but this machine has an in-memory card.");
        }

        // Introspection logs restart empty along with the host.
        _commands.Clear();
        _unknownCommands.Clear();
        _sectorTransfers.Clear();
        _registerWrites.Clear();
        _diagnostics.Clear();
        _sectorReadCounts.Clear();
        _firstReadLbas.Clear();
    }
}

/// <summary>
/// One diagnostic message, numbered by _diagnosticSequence; the numbering survives a restore while
/// the queue does not.
/// </summary>
public sealed record AtaDiagnosticEvent(long SequenceNumber, string Message);

/// <summary>
/// One completed data sector as logged by CompleteSector, with the LBA it moved. Identify's sector
/// is never logged.
/// </summary>
public sealed record AtaSectorTransferEvent(
    long SequenceNumber,
    uint Lba,
    AtaTransferDirection Direction);
