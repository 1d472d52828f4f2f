/*
 * Emulates a board's memory-mapped register block. Read and Write take a byte offset and a width
 * of 1, 2 or 4 and split the access into big-endian bytes. Each byte goes to one of the two UARTs,
 * the community dual UART, the live switch-bank composer, the board-status sense logic or plain
 * register storage. After a write, whatever the touched bytes drive is re-evaluated: the security
 * meter, the reel phases and the decoded lamp row. Every access is stamped with a sequence number
 * and with the cycle clock that Advance moves on, and is kept in bounded histories and per-offset
 * counters. Inputs set through SetInputState change no register; they only show when firmware
 * reads the switch bank or board status.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Dalvidex.Core.Audio;
using Dalvidex.Core.Memory;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

/// <summary>Pluto's FPGA register interface and per-register statistics.</summary>
public sealed class PlutoFpga
{
    /// <summary>Secondary UART (channel 0) line-status register at FPGA byte offset 0x1160.</summary>
    public const uint Uart0StatusOffset = 0x1160;
    /// <summary>Secondary UART (channel 0) data register at FPGA byte offset 0x1161.</summary>
    public const uint Uart0DataOffset = 0x1161;
    /// <summary>Primary UART (channel 1) line-status register at FPGA byte offset 0x1164.</summary>
    public const uint Uart1StatusOffset = 0x1164;
    /// <summary>Primary UART (channel 1) data register at FPGA byte offset 0x1165.</summary>
    public const uint Uart1DataOffset = 0x1165;
    /// <summary>
    /// Base offset (FPGA 0x1170) of the community-link dual UART's 16 registers.
    /// </summary>
    public const uint CommunityDuartOffset = 0x1170;
    public const uint DisplayClockOffset = 0x2D00;
    public const uint DisplayDataOffset = 0x2D01;
    public const uint DisplayControlOffset = 0x2D02;
    /// <summary>
    /// A byte written here with BoardResetBit set raises BoardResetPending, and the byte is still
    /// kept in register storage.
    /// </summary>
    public const uint BoardControlOffset = 0x0100;
    public const byte BoardResetBit = 0x01;
    /// <summary>
    /// The only offset with a board-status input definition. Reads here mix the stored bits with
    /// sense bits.
    /// </summary>
    public const uint BoardStatusOffset = 0x0104;
    /// <summary>Active-low mains power-good sense in the board-status register.</summary>
    public const uint PowerGoodOffset = 0x0104;
    public const byte PowerGoodBit = 0x02;
    /// <summary>Switch-bank output latch at FPGA +2C00.</summary>
    public const uint SwitchBankOffset = 0x2C00;
    /// <summary>Security meter output latch at FPGA +2C04.</summary>
    public const uint SecurityMeterOutputOffset = 0x2C04;
    /// <summary>
    /// These are the scan-row indexes GetActiveScanRow returns for latch bits 8 and 9.
    /// ApplyTerminalIdPlug tests the same two rows.
    /// </summary>
    public const int TerminalIdLowRow = 4;
    public const int TerminalIdHighRow = 5;
    /// <summary>
    /// Switch-bank data bits 8, 9, 22 and 23, the same four bits ApplyTerminalIdPlug drives.
    /// </summary>
    public const uint TerminalIdLineMask = (1u << 8) | (1u << 9) | (1u << 22) | (1u << 23);
    public const int ReelCount = 6;
    public const string ServiceDoorInputName = "serv-door";
    public const UncataloguedInputLevel DefaultUncataloguedInputs = UncataloguedInputLevel.Low;
    /// <summary>
    /// Bits 24 to 29, one per reel at bit 24 plus the reel index, matching the bits ReadSwitchBank
    /// sets from each reel's opto.
    /// </summary>
    private const uint ReelOptoMask = 0b111111u << 24;
    public const int DefaultTerminalIdPlugNibble = 1;
    /// <summary>
    /// Lamp bytes: eight 32-bit output latches starting at FPGA +0D80. They are
    /// decoded into the matrix row selected at <see cref="LampScanRowOffset"/>.
    /// </summary>
    public const uint LampBlockStartOffset = 0x0D80;
    /// <summary>
    /// 32 bytes form eight 4-byte latches at 0x0D80 to 0x0D9F.
    /// </summary>
    public const int LampBlockByteCount = 32;
    /// <summary>Matrix row-select latch at FPGA 0x0101.</summary>
    public const uint LampScanRowOffset = 0x0101;
    /// <summary>
    /// LatchLampRow ignores row-select values of 16 or more.
    /// </summary>
    public const int LampMatrixRowCount = 16;
    public const int LampMatrixColumnCount = 32;

    /// <summary>
    /// Bounds on the access histories. When a queue is full, its oldest entry is dequeued before
    /// the new one is added.
    /// </summary>
    private const int Capacity = 4096;
    private const int ReadCapacity = 8192;
    private const int BoardStatusCapacity = 256;
    /// <summary>
    /// 65536 transmitted bytes, shared by all four channels.
    /// </summary>
    private const int SerialTransmissionCapacity = 0x10000;
    /// <summary>
    /// Read by ReadByte to pick offsets whose reads compose sense bits, by Record to pick accesses
    /// for the board-status history, and by the constructor to validate overrides.
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, BoardStatusInputDefinition>
        DefaultInputDefinitions = new ReadOnlyDictionary<uint, BoardStatusInputDefinition>(
            new Dictionary<uint, BoardStatusInputDefinition>
            {
                [BoardStatusOffset] = new(BoardStatusOffset, 0x12, 0x02)
            });
    /// <summary>
    /// The catalogue's switch-bank inputs. Used until InputCatalog is set.
    /// </summary>
    private static readonly CabinetInputDefinition[] SwitchBankInputs = [.. CabinetInputCatalog.Definitions.Values
        .Where(item => item.Source == CabinetInputSource.FpgaSwitchBank)];
    /// <summary>
    /// Inputs grouped by their shared data-line mask, so inputs on different scan rows that share
    /// one line are composed as one column.
    /// </summary>
    private static readonly (uint Mask, CabinetInputDefinition[] Inputs)[] SwitchBankColumns = [.. SwitchBankInputs
        .GroupBy(item => item.Mask)
        .Select(column => (column.Key, column.ToArray()))];
    /// <summary>Every switch-bank line driven by a catalogued input, the security
    /// meter data line or a reel opto.</summary>
    private static readonly uint ModelledSwitchBankMask = SwitchBankColumns
        .Aggregate(0u, (mask, column) => mask | column.Mask) | (1u << 11) | ReelOptoMask;

    /// <summary>
    /// Starting word for every switch-bank read. Fixed at construction from UncataloguedInputs.
    /// </summary>
    private readonly uint _uncataloguedSwitchBankSeed;
    /// <summary>
    /// The steady value per board-status offset, fixed at construction.
    /// </summary>
    private readonly IReadOnlyDictionary<uint, byte> _boardStatusSteadyValues;
    private readonly ReelMechanism[] _reels;
    private readonly IReadOnlyList<ReelMechanism> _reelsView;
    /// <summary>
    /// Cycle clock that stamps accesses and transmissions and is passed to the display, meter and
    /// reels. Only Advance moves it on.
    /// </summary>
    private long _elapsedCycles;
    /// <summary>
    /// Pre-incremented in Record, so the first event after construction or Reset is numbered 1.
    /// </summary>
    private long _sequenceNumber;
    /// <summary>
    /// Set by a write touching the lamp bytes and cleared once LatchLampRow decodes a row.
    /// </summary>
    private bool _lampBlockDirty;

    /// <summary>Plug nibble table, indexed by terminal number minus one.</summary>
    public static ReadOnlySpan<byte> TerminalIdPlugNibbles =>
        [0xFF, 0x1, 0x2, 0x4, 0x8, 0x3, 0x5, 0x9, 0x7, 0xB, 0xD, 0xF, 0x6,
            0xA, 0xE, 0xC];

    /// <summary>Plug nibble for terminal 2-16.</summary>
    public static int PlugNibbleForTerminal(int terminal)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(terminal, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(terminal, TerminalIdPlugNibbles.Length);
        return TerminalIdPlugNibbles[terminal - 1];
    }

    /// <summary>Terminal 2-16 for a plug nibble, or 0 when no terminal equals it.</summary>
    public static int TerminalForPlugNibble(int nibble)
    {
        for (var index = 1; index < TerminalIdPlugNibbles.Length; index++)
        {
            if (TerminalIdPlugNibbles[index] == nibble)
            {
                return index + 1;
            }
        }
        return 0;
    }

    private readonly Queue<DeviceAccessEvent> _recentAccesses = new(Capacity);
    private readonly Queue<DeviceAccessEvent> _recentReads = new(ReadCapacity);
    private readonly Queue<DeviceAccessEvent> _boardStatusAccesses = new(BoardStatusCapacity);
    /// <summary>
    /// Keyed by the start offset of each access, not by each byte it covers.
    /// </summary>
    private readonly Dictionary<uint, FpgaOffsetStatistics> _offsetStatistics = new();
    /// <summary>
    /// Sparse byte storage. Offsets never written read as zero.
    /// </summary>
    private readonly Dictionary<uint, byte> _registers = new();
    /// <summary>
    /// Names of inputs currently held down, compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _assertedInputs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-input count of switch-bank reads made while that input was held and its scan row was
    /// active.
    /// </summary>
    private readonly Dictionary<string, long> _assertedInputScanCounts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The security meter driven from the +2C04 output latch.</summary>
    public SecurityMeter SecurityMeter { get; } = new();
    /// <summary>
    /// Receives every byte written through Write, with the cycle clock, and every byte any UART
    /// channel transmits.
    /// </summary>
    private readonly DisplayDecoder _display = new();
    /// <summary>Decoded lamp rows, one per matrix row. Each is the OR of the eight
    /// output latches in the lamp block when that row was selected.</summary>
    private readonly uint[] _decodedLampRows = new uint[LampMatrixRowCount];
    /// <summary>
    /// The current catalogue. Its setter rebuilds the two fields below so switch-bank composition
    /// always matches it.
    /// </summary>
    private IReadOnlyDictionary<string, CabinetInputDefinition> _inputCatalog =
        CabinetInputCatalog.Definitions;
    private CabinetInputDefinition[] _switchBankInputs = SwitchBankInputs;
    private (uint Mask, CabinetInputDefinition[] Inputs)[] _switchBankColumns =
        SwitchBankColumns;
    private IReadOnlyDictionary<string, CabinetLampDefinition> _lampCatalog =
        CabinetLampCatalog.Definitions;
    /// <summary>
    /// Rebuilt whenever LampCatalog is set.
    /// </summary>
    private CabinetLampAliases _lampAliases =
        CabinetLampAliases.ForCatalog(CabinetLampCatalog.Definitions);
    /// <summary>
    /// In ReadSwitchBank this replaces the catalogue's ActiveLow flag for the serv-door input only.
    /// </summary>
    public bool ServiceDoorActiveLow { get; set; } = true;
    /// <summary>Plug nibble presented on the terminal-id lines. 0 leaves them all high.</summary>
    public int TerminalIdPlugNibble { get; set; } = DefaultTerminalIdPlugNibble;

    /// <summary>
    /// Any argument left null falls back to a default: no-op interrupt callbacks, the default
    /// uncatalogued level and each input's default board-status steady value.
    /// </summary>
    public PlutoFpga(IReadOnlyDictionary<uint, byte>? boardStatusSteadyValues = null,
        Action<bool>? serialInterruptRequest = null, PlutoAudioCodec? audioCodec = null,
        Action<bool>? communityInterruptRequest = null,
        UncataloguedInputLevel? uncataloguedInputs = null)
    {
        // High seeds every line outside ModelledSwitchBankMask to 1 in each composed switch-bank
        // word. Low seeds 0, so unowned lines read low.
        UncataloguedInputs = uncataloguedInputs ?? DefaultUncataloguedInputs;
        _uncataloguedSwitchBankSeed = UncataloguedInputs == UncataloguedInputLevel.High
            ? ~ModelledSwitchBankMask
            : 0;
        AudioCodec = audioCodec;
        // No-op delegates let UpdateSerialInterrupt and UpdateCommunityInterrupt call the
        // callbacks without null checks.
        _serialInterruptRequest = serialInterruptRequest ?? (_ => { });
        _communityInterruptRequest = communityInterruptRequest ?? (_ => { });
        // Both UARTs share one interrupt callback. The host therefore sees a single serial line
        // whose level is the OR that SerialInterruptAsserted computes.
        _serialChannels =
        [
            new FpgaUart(0, UpdateSerialInterrupt, RecordSerialTransmission, 9600),
            new FpgaUart(1, UpdateSerialInterrupt, RecordSerialTransmission, 9600)
        ];
        // The DUART's channels are recorded as serial channels 2 and 3 at 9600 baud.
        _communityDuart = new CommunityDuart(UpdateCommunityInterrupt,
            (channel, value) => RecordSerialTransmission(2 + channel, value, baudRate: 9600));
        // A read-only wrapper, so callers of SerialChannels cannot replace array entries.
        _serialChannelsView = Array.AsReadOnly(_serialChannels);
        _reels = [.. Enumerable.Range(0, ReelCount).Select(index => new ReelMechanism(index, 0))];
        _reelsView = Array.AsReadOnly(_reels);
        // Start from each board-status input's default steady value.
        var steadyValues = DefaultInputDefinitions.ToDictionary(item => item.Key,
            item => item.Value.DefaultSteadyValue);
        // Each override is checked before the table is stored. An offset with no definition, or a
        // value setting bits outside its sense mask, throws ArgumentException.
        if (boardStatusSteadyValues is not null)
        {
            foreach (var item in boardStatusSteadyValues)
            {
                if (!DefaultInputDefinitions.TryGetValue(item.Key, out var definition))
                {
                    throw new ArgumentException($"FPGA offset 0x{item.Key:X} has no board-status " +
                        "input definition.", nameof(boardStatusSteadyValues));
                }
                if ((item.Value & ~definition.SenseMask) != 0)
                {
                    throw new ArgumentException($"FPGA offset 0x{item.Key:X} steady value 0x{item.Value:X2} " +
                        $"sets bits outside sense mask 0x{definition.SenseMask:X2}.",
                        nameof(boardStatusSteadyValues));
                }
                // A valid override replaces the default for that offset only. Other offsets keep
                // their defaults.
                steadyValues[item.Key] = item.Value;
            }
        }
        // Wrapped read-only, because ReadByte indexes this table for every board-status read.
        _boardStatusSteadyValues = new ReadOnlyDictionary<uint, byte>(steadyValues);
    }
    /// <summary>The level at which switch-bank lines with no catalogued owner are held.</summary>
    public UncataloguedInputLevel UncataloguedInputs { get; }
    /// <summary>Switch-bank data bit on which the cabinet strap is sampled, or null.</summary>
    public int? CabinetStrapBit { get; set; }
    /// <summary>The strap's line level, low or high.</summary>
    public bool CabinetStrapLineHigh { get; set; }
    /// <summary>Definitions assigned to known FPGA board-status offsets.</summary>
    public IReadOnlyDictionary<uint, BoardStatusInputDefinition> BoardStatusInputs =>
        DefaultInputDefinitions;
    /// <summary>Effective steady values supplying sense bits outside recorded input changes.</summary>
    public IReadOnlyDictionary<uint, byte> BoardStatusSteadyValues => _boardStatusSteadyValues;
    /// <summary>True while firmware has requested a soft reset and has not yet acknowledged it.</summary>
    public bool BoardResetPending { get; private set; }

    /// <summary>Clears and returns a firmware-requested reset request.</summary>
    public bool ConsumeBoardResetRequest()
    {
        // Read-then-clear, so each request is reported once. A second call returns false until
        // another write sets the reset bit again.
        var requested = BoardResetPending;
        BoardResetPending = false;
        return requested;
    }

    /// <summary>Lifetime count of FPGA register reads.</summary>
    public long TotalReadCount { get; private set; }
    /// <summary>Lifetime count of FPGA register writes.</summary>
    public long TotalWriteCount { get; private set; }

    /// <summary>Bounded history of recorded FPGA accesses, oldest to newest.</summary>
    public IReadOnlyList<DeviceAccessEvent> RecentAccesses => _recentAccesses.ToArray();

    /// <summary>Recorded read accesses, oldest first.</summary>
    public IReadOnlyList<DeviceAccessEvent> RecentReads => _recentReads.ToArray();

    /// <summary>Accesses overlapping the board-status registers, oldest first.</summary>
    public IReadOnlyList<DeviceAccessEvent> BoardStatusAccesses =>
        _boardStatusAccesses.ToArray();

    /// <summary>Read/write count and last value for each offset ever accessed.</summary>
    public IReadOnlyDictionary<uint, FpgaOffsetStatistics> OffsetStatistics => _offsetStatistics;
    public PlutoAudioCodec? AudioCodec { get; }
    /// <summary>The two FPGA UARTs.</summary>
    private readonly FpgaUart[] _serialChannels;
    /// <summary>The community-link dual UART at FPGA +1170.</summary>
    private readonly CommunityDuart _communityDuart;
    private readonly IReadOnlyList<FpgaUart> _serialChannelsView;
    private readonly Action<bool> _serialInterruptRequest;
    private readonly Action<bool> _communityInterruptRequest;
    public IReadOnlyList<FpgaUart> SerialChannels => _serialChannelsView;
    public CommunityDuart CommunityDuart => _communityDuart;
    /// <summary>
    /// True when either UART asserts. UpdateSerialInterrupt passes this combined level to the
    /// callback.
    /// </summary>
    public bool SerialInterruptAsserted => _serialChannels.Any(channel => channel.InterruptAsserted);
    public bool CommunityInterruptAsserted => _communityDuart.InterruptAsserted;
    private readonly Queue<FpgaUartTransmission> _serialTransmissions =
        new(SerialTransmissionCapacity);
    /// <summary>
    /// Counts per recorded channel: 0 and 1 are the UARTs, 2 and 3 the dual UART's channels.
    /// </summary>
    private readonly long[] _serialTransmissionCounts = new long[4];
    public IReadOnlyList<FpgaUartTransmission> SerialTransmissions =>
        _serialTransmissions.ToArray();
    /// <summary>Raised synchronously for every byte a UART or the dual UART transmits.</summary>
    public event Action<FpgaUartTransmission>? SerialByteTransmitted;
    /// <summary>
    /// Includes the dual UART's channels 2 and 3.
    /// </summary>
    public long TotalSerialTransmissionCount => _serialTransmissionCounts.Sum();
    /// <summary>
    /// Takes a channel from 0 to 3. Any other value throws IndexOutOfRangeException from the array
    /// access.
    /// </summary>
    public long SerialTransmissionCount(int channel) => _serialTransmissionCounts[channel];
    /// <summary>Up to <paramref name="maximum"/> retained bytes for one channel using
    /// exactly one allocation, oldest first. Avoids repeated Queue-to-array-to-list
    /// copies.</summary>
    public IReadOnlyList<FpgaUartTransmission> SnapshotSerialTransmissions(
        int channel, int maximum)
    {
        // A negative maximum throws. The channel must be 0 or 1, the length of the UART array.
        ArgumentOutOfRangeException.ThrowIfNegative(maximum);
        if ((uint)channel >= (uint)_serialChannels.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(channel));
        }
        // Keeps a rolling window of the latest matching bytes. For example, with maximum 2 and
        // channel bytes A, B, C, it keeps B and C.
        var filtered = new Queue<FpgaUartTransmission>(maximum);
        foreach (var transmission in _serialTransmissions)
        {
            if (transmission.Channel != channel) continue;
            if (filtered.Count == maximum)
            {
                // With maximum 0 the empty queue cannot be dequeued, so every entry is skipped and
                // the result is empty.
                if (maximum == 0) continue;
                filtered.Dequeue();
            }
            filtered.Enqueue(transmission);
        }
        return filtered.ToArray();
    }
    /// <summary>The 32 lamp bytes at FPGA +0D80..+0D9F, in offset order: eight
    /// 32-bit output latches, returned unchanged.</summary>
    public byte[] SnapshotLampBlock()
    {
        // Each byte is read from storage. Bytes never written come back as zero.
        var bytes = new byte[LampBlockByteCount];
        for (var index = 0; index < bytes.Length; index++)
        {
            bytes[index] = _registers.GetValueOrDefault(
                (uint)(LampBlockStartOffset + index));
        }
        return bytes;
    }
    /// <summary>The decoded lamp rows, 16 entries indexed by matrix row.</summary>
    public uint[] SnapshotLampMatrix() => (uint[])_decodedLampRows.Clone();
    /// <summary>Switch line definitions used by this cabinet build.</summary>
    public IReadOnlyDictionary<string, CabinetInputDefinition> InputCatalog
    {
        get => _inputCatalog;
        set
        {
            // Null is rejected before anything changes. The derived input and column arrays are
            // rebuilt together from the new catalogue.
            ArgumentNullException.ThrowIfNull(value);
            _inputCatalog = value;
            _switchBankInputs = value.Values
                .Where(item => item.Source == CabinetInputSource.FpgaSwitchBank)
                .ToArray();
            // Grouped by mask as in SwitchBankColumns, so inputs sharing a data line form one
            // column.
            _switchBankColumns = _switchBankInputs.GroupBy(item => item.Mask)
                .Select(column => (column.Key, column.ToArray())).ToArray();
        }
    }
    public IReadOnlyDictionary<string, CabinetLampDefinition> LampCatalog
    {
        get => _lampCatalog;
        set
        {
            // The aliases are rebuilt from the new catalogue so the two stay in step.
            _lampCatalog = value;
            _lampAliases = CabinetLampAliases.ForCatalog(value);
        }
    }
    public CabinetLampAliases LampAliases => _lampAliases;
    /// <summary>The seven-segment digits carried on the lamp matrix, first to last.</summary>
    public IReadOnlyList<CabinetLedDigit>? LedDigits { get; set; }
    /// <summary>Programs wheel-specific symbol counts, one per reel.</summary>
    public void SetReelSymbolCounts(IReadOnlyList<int> symbolCounts)
    {
        ArgumentNullException.ThrowIfNull(symbolCounts);
        if (symbolCounts.Count != _reels.Length)
        {
            throw new ArgumentException($"This board has {_reels.Length} reels; " +
                $"{symbolCounts.Count} symbol counts were supplied.", nameof(symbolCounts));
        }
        for (var index = 0; index < _reels.Length; index++)
        {
            _reels[index].SymbolCount = symbolCounts[index];
        }
    }
    /// <summary>The latched digits as one string, first to last; null when
    /// this cabinet carries no such device.</summary>
    public string? SnapshotLedText() =>
        SnapshotLedDigits() is { } digits ? string.Concat(digits) : null;
    /// <summary>One entry per digit, first to last; null when this cabinet
    /// carries no such device.</summary>
    public IReadOnlyList<string>? SnapshotLedDigits()
    {
        // Returns null both when LedDigits is unset and when it is empty.
        if (LedDigits is not { Count: > 0 } digits) return null;
        var result = new string[digits.Count];
        for (var index = 0; index < digits.Count; index++)
        {
            var digit = digits[index];
            // The byte cast keeps the 8 bits starting at ColumnShift. For example, ColumnShift 8
            // takes row bits 8 to 15.
            var glyph = (byte)(_decodedLampRows[digit.MatrixRow] >> digit.ColumnShift);
            var character = SevenSegmentFont.Decode(glyph);
            // A lit decimal point appends '.' after the decoded character.
            result[index] = SevenSegmentFont.HasDecimalPoint(glyph)
                ? $"{character}."
                : character.ToString();
        }
        return result;
    }
    /// <summary>Every catalogued lamp, lit or not, keyed by catalogue name. The
    /// catalogue-addressed counterpart of <see cref="SnapshotLampMatrix"/>.</summary>
    public IReadOnlyDictionary<string, bool> SnapshotNamedLamps() =>
        new ReadOnlyDictionary<string, bool>(LampCatalog.ToDictionary(
            item => item.Key,
            item => (_decodedLampRows[item.Value.MatrixRow] & item.Value.Mask) != 0,
            StringComparer.OrdinalIgnoreCase));
    public DisplayDecoder Display => _display;
    public IReadOnlyList<ReelMechanism> Reels => _reelsView;
    /// <summary>
    /// Builds a new filtered dictionary on every access, holding only the inputs carried by the
    /// switch bank or board status.
    /// </summary>
    public IReadOnlyDictionary<string, CabinetInputDefinition> CabinetInputs =>
        InputCatalog.Where(item =>
                item.Value.Source is CabinetInputSource.FpgaSwitchBank
                    or CabinetInputSource.FpgaBoardStatus)
            .ToDictionary(item => item.Key, item => item.Value,
                StringComparer.OrdinalIgnoreCase);
    /// <summary>Latches a named switch-bank line without issuing FPGA bus traffic.</summary>
    public void SetInputState(string name, bool down)
    {
        // Names resolve through Input, and only FPGA-carried inputs are accepted.
        var definition = Input(name);
        if (definition.Source is not (CabinetInputSource.FpgaSwitchBank
            or CabinetInputSource.FpgaBoardStatus))
        {
            throw new ArgumentException($"Cabinet input '{name}' is not carried by the FPGA.", nameof(name));
        }
        // A HashSet backs this, so pressing twice or releasing an input not held changes nothing
        // more.
        if (down)
        {
            // Stores the definition's Name rather than the caller's string, so later lookups match
            // the catalogue spelling.
            _assertedInputs.Add(definition.Name);
        }
        else
        {
            _assertedInputs.Remove(definition.Name);
        }
    }

    /// <summary>Reports whether a named input is currently held down.</summary>
    public bool IsInputDown(string name) => _assertedInputs.Contains(Input(name).Name);
    public CabinetInputDefinition Input(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Looks in the current catalogue first, then falls back to the static catalogue's Get.
        return _inputCatalog.TryGetValue(name, out var definition)
            ? definition
            : CabinetInputCatalog.Get(name);
    }
    /// <summary>Counts switch-bank reads observed while each asserted line's scan
    /// row was active.</summary>
    public IReadOnlyDictionary<string, long> AssertedInputScanCounts =>
        new ReadOnlyDictionary<string, long>(new Dictionary<string, long>(
            _assertedInputScanCounts, StringComparer.OrdinalIgnoreCase));
    /// <summary>Performs a zero-based FPGA read and appends a global-order event.</summary>
    public uint Read(uint offset, int width)
    {
        // The width is checked before any byte is read. Byte reads can change device state, for
        // example UART data reads, so the event is recorded only after the value is composed.
        ValidateWidth(width);
        // Reads each byte separately. A multi-byte read that spans devices takes each byte from
        // its own source.
        var value = ReadRegister(offset, width);
        TotalReadCount++;
        Record(
            offset,
            width,
            AccessDirection.Read,
            value);
        return value;
    }
    /// <summary>Performs a zero-based FPGA write and appends a global-order event.</summary>
    public void Write(uint offset, int width, uint value)
    {
        // The value is masked to the width, so writing 0x1234 with width 1 writes 0x34.
        ValidateWidth(width);
        var masked = MaskValue(width, value);
        // A 16-bit write to the sample port goes only to the codec. It skips storage, the display
        // and Record, but still counts as a write. Other widths at that offset fall through to
        // byte writes.
        if (AudioCodec is not null && width == 2 &&
            PlutoAudioCodec.IsSamplePortOffset(offset))
        {
            // The checked cast cannot throw, because the value was already masked to 16 bits.
            AudioCodec.WriteSampleWord(checked((ushort)masked));
            TotalWriteCount++;
            return;
        }
        for (var index = 0; index < width; index++)
        {
            // Big-endian: the first byte takes the most significant part. For example, width 2 and
            // 0x1234 at 0x0100 store 0x12 at 0x0100 and 0x34 at 0x0101.
            var shift = (width - 1 - index) * 8;
            var offsetByte = offset + (uint)index;
            var valueByte = (byte)(masked >> shift);
            WriteByte(offsetByte, valueByte);
            // The display sees each byte after WriteByte, including bytes routed to a UART.
            _display.ConsumeRegisterWrite(offsetByte, valueByte, _elapsedCycles);
        }
        // Any write touching the +2C04 output latch re-evaluates the meter lines.
        if (offset < SecurityMeterOutputOffset + 4 &&
            offset + width > SecurityMeterOutputOffset)
        {
            // A 4-byte write at 0x2C02 touches both this latch and the switch-bank latch, so the
            // meter and the reels are both re-evaluated.
            SecurityMeter.UpdateOutputs(GetSecurityMeterOutputLatch(), _elapsedCycles);
        }
        // Any write touching the 4-byte switch-bank latch re-evaluates the reels.
        if (offset < SecurityMeterOutputOffset &&
            offset + width > SwitchBankOffset)
        {
            // The test is true when the access's byte range overlaps 0x2C00 to 0x2C03. The reel
            // phases are read back from storage after the bytes are stored.
            UpdateReels();
        }
        // Any write touching the lamp bytes marks the block dirty; a write to the
        // row select at 0x0101 then latches the block into that row.
        if (offset < LampBlockStartOffset + LampBlockByteCount &&
            offset + width > LampBlockStartOffset)
        {
            // This only marks the block. Decoding waits for a row-select write, so the eight
            // latches can be filled across several writes.
            _lampBlockDirty = true;
        }
        // A 2-byte write at 0x0100 also covers 0x0101, so it writes board control and the row
        // select in one access. The row latches after the new row value is stored.
        if (offset <= LampScanRowOffset && offset + width > LampScanRowOffset)
        {
            LatchLampRow();
        }
        // Counted and recorded after all device updates, with the masked value.
        TotalWriteCount++;
            Record(
                offset,
                width,
                AccessDirection.Write,
                masked);
        }
    /// <summary>
    /// Advances both UARTs and the dual UART by the given number of cycles and
    /// moves the FPGA's cycle clock on.
    /// </summary>
    public void Advance(long cycles)
    {
        // A negative count throws before any channel advances.
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        foreach (var channel in _serialChannels)
        {
            channel.Advance(cycles);
        }
        _communityDuart.Advance(cycles);
        // The channels advance before the clock moves, so bytes they transmit during this call are
        // stamped with the previous cycle count. The checked addition throws OverflowException on
        // overflow.
        _elapsedCycles = checked(_elapsedCycles + cycles);
    }
    /// <summary>
    /// Returns every register, input, history, counter and device to its starting state. The
    /// catalogues, strap, plug nibble and service-door polarity keep their values.
    /// </summary>
    public void Reset()
    {
        _registers.Clear();
        _assertedInputs.Clear();
        _assertedInputScanCounts.Clear();
        _recentAccesses.Clear();
        _recentReads.Clear();
        _boardStatusAccesses.Clear();
        _offsetStatistics.Clear();
        _serialTransmissions.Clear();
        Array.Clear(_serialTransmissionCounts);
        foreach (var channel in _serialChannels)
        {
            channel.Reset();
        }
        _communityDuart.Reset();
        SecurityMeter.Reset();
        _display.Reset();
        foreach (var reel in _reels)
        {
            reel.Reset();
        }
        // Cleared with the register bytes, so no lamp reads lit until a new row latches.
        Array.Clear(_decodedLampRows);
        _lampBlockDirty = false;
        BoardResetPending = false;
        _elapsedCycles = 0;
        _sequenceNumber = 0;
        TotalReadCount = 0;
        TotalWriteCount = 0;
    }
    /// <summary>
    /// Composes big-endian: the byte at the lowest offset ends up most significant.
    /// </summary>
    private uint ReadRegister(uint offset, int width)
    {
        var result = 0U;
        for (var index = 0; index < width; index++)
        {
            result <<= 8;
            result |= ReadByte(offset + (uint)index);
        }
        return result;
    }
    private byte ReadByte(uint offset)
    {
        // Routing order: the four UART offsets, then the dual UART's 16 registers, then the switch
        // bank, then storage with board-status composition.
        if (TryGetSerialRegister(offset, out var serialChannel, out var dataRegister))
        {
            return dataRegister ? serialChannel!.ReadData() : serialChannel!.ReadStatus();
        }
        if (offset >= CommunityDuartOffset && offset < CommunityDuartOffset + 0x10)
        {
            return _communityDuart.Read(offset - CommunityDuartOffset);
        }
        // Switch-bank reads are always composed live, never taken from storage. Writes to the same
        // offsets land in storage as the reel output latch.
        if (offset >= SwitchBankOffset && offset < SecurityMeterOutputOffset)
        {
            // For example, 0x2C00 gives shift 24, the top byte, and 0x2C03 gives shift 0, the
            // bottom byte.
            var shift = checked((int)((SecurityMeterOutputOffset - 1 - offset) * 8));
            return (byte)(ReadSwitchBank() >> shift);
        }
        // Offsets with no board-status definition return the stored byte, or zero if never
        // written.
        var value = _registers.GetValueOrDefault(offset);
        if (!DefaultInputDefinitions.TryGetValue(offset,
            out var definition))
        {
            return value;
        }
        // Only inputs held down change the steady value. Released inputs leave the steady bits as
        // configured.
        uint steadyValue = _boardStatusSteadyValues[offset];
        foreach (var input in _inputCatalog.Values.Where(item =>
            item.Source == CabinetInputSource.FpgaBoardStatus && item.Offset == offset))
        {
            if (_assertedInputs.Contains(input.Name))
            {
                steadyValue = ApplyInputLevel(steadyValue, input, down: true);
            }
        }
        // Bits outside the sense mask come from what firmware last stored. Bits inside come from
        // the steady value and held inputs.
        return (byte)((value & ~definition.SenseMask) |
            (steadyValue & definition.SenseMask));
    }
    private void WriteByte(uint offset, byte value)
    {
        // The audio control port at 0x0102 also sets the codec volume.
        if (AudioCodec is not null && offset == 0x0102)
        {
            // The byte is also stored in register storage below, since 0x0102 is not a UART
            // offset.
            AudioCodec.WriteVolume(value);
        }
        // UART and dual UART registers go to their devices; every other offset
        // lands in register storage.
        if (TryGetSerialRegister(offset, out var serialChannel, out var dataRegister))
        {
            if (dataRegister)
            {
                serialChannel!.WriteData(value);
            }
            else
            {
                serialChannel!.WriteControl(value);
            }
            return;
        }
        if (offset >= CommunityDuartOffset && offset < CommunityDuartOffset + 0x10)
        {
            _communityDuart.Write(offset - CommunityDuartOffset, value);
            return;
        }
        // Every other offset is stored here, including the switch-bank latch, the meter latch and
        // the lamp block.
        _registers[offset] = value;
        // The pending flag stays set until ConsumeBoardResetRequest or Reset. Writing the bit as 0
        // does not clear it.
        if (offset == BoardControlOffset && (value & BoardResetBit) != 0)
        {
            BoardResetPending = true;
        }
    }
    /// <summary>
    /// Maps the four UART offsets to a channel and to its data or status register. Every other
    /// offset returns false with a null channel.
    /// </summary>
    private bool TryGetSerialRegister(
        uint offset,
        out FpgaUart? serialChannel,
        out bool dataRegister)
    {
        switch (offset)
        {
            case Uart0StatusOffset or Uart0DataOffset:
                serialChannel = _serialChannels[0];
                dataRegister = offset == Uart0DataOffset;
                return true;
            case Uart1StatusOffset or Uart1DataOffset:
                serialChannel = _serialChannels[1];
                dataRegister = offset == Uart1DataOffset;
                return true;
            default:
                serialChannel = null;
                dataRegister = false;
                return false;
        }
    }
    /// <summary>
    /// Called by either UART when its state changes, and passes on the combined level.
    /// </summary>
    private void UpdateSerialInterrupt() => _serialInterruptRequest(SerialInterruptAsserted);
    private void UpdateCommunityInterrupt() =>
        _communityInterruptRequest(CommunityInterruptAsserted);
    /// <summary>
    /// The per-channel count always rises. The history drops its oldest byte when full, so it holds
    /// the latest 65536 bytes across all channels.
    /// </summary>
    private void RecordSerialTransmission(int channel, byte value, int baudRate)
    {
        _serialTransmissionCounts[channel]++;
        if (_serialTransmissions.Count == SerialTransmissionCapacity)
        {
            _serialTransmissions.Dequeue();
        }
        // Stamped with the current cycle clock.
        var transmission = new FpgaUartTransmission(channel, value, _elapsedCycles, baudRate);
        _serialTransmissions.Enqueue(transmission);
        // The display decoder also watches the transmitted byte stream.
        _display.ConsumeUartByte(channel, value);
        // Handlers run synchronously inside the transmitting channel's call, after the display has
        // seen the byte.
        SerialByteTransmitted?.Invoke(transmission);
    }
    /// <summary>Composes the switch-bank word for the active scan row and counts
    /// the asserted inputs seen on it.</summary>
    private uint ReadSwitchBank()
    {
        // Null when no row bit is set. Then only inputs with no ScanRow are scanned.
        var activeRow = GetActiveScanRow();
        // This runs on every switch-bank byte read. A 4-byte read at 0x2C00 composes the word four
        // times, so counts rise by four.
        foreach (var input in _switchBankInputs)
        {
            if (_assertedInputs.Contains(input.Name) &&
                (input.ScanRow is null || input.ScanRow == activeRow))
            {
                _assertedInputScanCounts[input.Name] =
                    _assertedInputScanCounts.GetValueOrDefault(input.Name) + 1;
            }
        }
        // Lines outside every catalogued column keep the seed's level.
        var value = _uncataloguedSwitchBankSeed;
        foreach (var (mask, inputs) in _switchBankColumns)
        {
            var columnActive = false;
            var columnFaulted = false;
            foreach (var input in inputs)
            {
                // Inputs tied to another row do not drive this column on this read.
                if (input.ScanRow is { } scanRow && scanRow != activeRow) continue;
                columnActive = true;
                // The line goes high when polarity and held state differ. An active-low input
                // released reads high and pressed reads low; an active-high input pressed reads
                // high and released reads low. The first scanned input that drives high settles
                // the column.
                if (EffectiveActiveLow(input) != _assertedInputs.Contains(input.Name))
                {
                    columnFaulted = true;
                    break;
                }
            }
            // When no input in the column is on the active row, the line idles high if any of its
            // inputs is active-low, and low otherwise.
            if (!columnActive)
            {
                foreach (var input in inputs)
                {
                    if (EffectiveActiveLow(input))
                    {
                        columnFaulted = true;
                        break;
                    }
                }
            }
            // Catalogued columns overwrite the seed on their mask bits.
            value = columnFaulted ? value | mask : value & ~mask;
        }
        // Later steps overwrite earlier ones: plug lines, then strap, then meter data on bit 11,
        // then reel optos on bits 24 to 29. A strap on a plug line therefore wins over the plug.
        value = ApplyTerminalIdPlug(value, activeRow);
        value = ApplyCabinetStrap(value);
        value = SecurityMeter.DataInputHigh ? value | (1u << 11) : value & ~(1u << 11);
        foreach (var reel in _reels)
        {
            var bit = 1u << (24 + reel.Index);
            value = reel.OptoAsserted ? value | bit : value & ~bit;
        }
        return value;
    }
    /// <summary>
    /// With no strap bit set, the word is returned unchanged.
    /// </summary>
    private uint ApplyCabinetStrap(uint value)
    {
        if (CabinetStrapBit is not { } bit) return value;
        var mask = 1u << bit;
        return CabinetStrapLineHigh ? value | mask : value & ~mask;
    }
    /// <summary>
    /// The service door is matched by name, ignoring case.
    /// </summary>
    private bool EffectiveActiveLow(CabinetInputDefinition input) =>
        input.Name.Equals(ServiceDoorInputName, StringComparison.OrdinalIgnoreCase)
            ? ServiceDoorActiveLow
            : input.ActiveLow;
    private uint ApplyTerminalIdPlug(uint value, int? activeRow)
    {
        // Only rows 4 and 5 drive the plug lines. Other rows leave them as composed.
        if (activeRow is not (4 or 5)) return value;
        // All four lines start high, then row 4 pulls some of them low.
        value |= TerminalIdLineMask;
        // Row 5 leaves all four lines high; row 4 pulls low the lines for the
        // plug nibble's set bits.
        if (TerminalIdPlugNibble == 0 || activeRow == 5) return value;
        // Nibble bit 3 maps to the first data bit, bit 0 to the last.
        ReadOnlySpan<int> rowFourDataBits = [9, 8, 23, 22];
        // Example: nibble 0x5 has bits 2 and 0 set, so data bits 8 and 22 go low while 9 and 23
        // stay high. Nibble bits above 3 are ignored.
        for (var outputIndex = 0; outputIndex < rowFourDataBits.Length; outputIndex++)
        {
            var sourceBit = rowFourDataBits.Length - 1 - outputIndex;
            if ((TerminalIdPlugNibble & (1 << sourceBit)) != 0)
            {
                value &= ~(1U << rowFourDataBits[outputIndex]);
            }
        }
        return value;
    }
    /// <summary>Recomputes the six reel phases from the current switch-bank output
    /// latch: each latch byte carries the even reel in its lower nibble and the
    /// odd reel in its upper nibble, so reel n lives in byte FPGA+2C00+n/2.</summary>
    private void UpdateReels()
    {
        // The latch is read from storage, and the cycle clock goes to each reel with its phase.
        var latch = GetSwitchBankOutputLatch();
        for (var index = 0; index < _reels.Length; index++)
        {
            // Reel 3 gives (3 - 1) * 8 + 4 = 20, the upper nibble of the byte at 0x2C01. Reel 0
            // gives 24, the byte at 0x2C00. Even reels receive 8 bits, whose upper half carries
            // the odd reel's nibble.
            var shift = (3 - index / 2) * 8 + (index % 2 == 0 ? 0 : 4);
            _reels[index].ApplyPhase((byte)(latch >> shift), _elapsedCycles);
        }
    }
    /// <summary>Index of the first set scan-row bit (14, 15, 0, 1, 8 or 9) in the
    /// +2C04 output latch, or null when none is set.</summary>
    private int? GetActiveScanRow()
    {
        // Row selects share the 0x2C04 latch with the security meter outputs.
        var latch = GetSecurityMeterOutputLatch();
        ReadOnlySpan<int> rowBits = [14, 15, 0, 1, 8, 9];
        for (var index = 0; index < rowBits.Length; index++)
        {
            // The list order sets priority. A latch with bits 0 and 8 both set returns row 2.
            if ((latch & (1u << rowBits[index])) != 0) return index;
        }
        return null;
    }
    private uint GetSwitchBankOutputLatch() => GetOutputLatch(SwitchBankOffset);
    private uint GetSecurityMeterOutputLatch() => GetOutputLatch(SecurityMeterOutputOffset);
    /// <summary>Decodes the selected matrix row when the lamp bytes have been
    /// written since the previous decode.</summary>
    private void LatchLampRow()
    {
        // Nothing is decoded unless the lamp bytes changed since the last decode. Repeated row
        // selects alone leave the rows as they are.
        if (!_lampBlockDirty) return;
        var row = _registers.GetValueOrDefault(LampScanRowOffset);
        // An out-of-range row is ignored and the block stays dirty, so the next valid row select
        // still latches it.
        if (row >= LampMatrixRowCount) return;
        var bits = 0U;
        // The row's bits are the OR of all eight output latches in the lamp block.
        for (var bank = 0; bank < 8; bank++)
        {
            // Bank n covers 0x0D80 + 4n to 0x0D80 + 4n + 3.
            bits |= GetOutputLatch((uint)(LampBlockStartOffset + bank * 4));
        }
        // Replaces the row's bits outright; earlier bits in that row are not kept.
        _decodedLampRows[row] = bits;
        _lampBlockDirty = false;
    }
    /// <summary>
    /// Reads four stored bytes big-endian. Bytes never written count as zero.
    /// </summary>
    private uint GetOutputLatch(uint offset)
    {
        var result = 0U;
        for (var index = 0; index < 4; index++)
        {
            result = (result << 8) | _registers.GetValueOrDefault(offset + (uint)index);
        }
        return result;
    }
    private static uint ApplyInputLevel(
        uint value,
        CabinetInputDefinition definition,
        bool down)
    {
        // Example: an active-low input held down gives active false, so the mask bits are cleared
        // and the line reads low.
        var active = definition.ActiveLow ? !down : down;
        var maskedValue = value & ~definition.Mask;
        return active ? maskedValue | definition.Mask : maskedValue;
    }
    private void Record(
        uint offset,
        int width,
        AccessDirection direction,
        uint value)
    {
        // When the history is full, the oldest event is dropped first.
        if (_recentAccesses.Count == Capacity)
        {
            _recentAccesses.Dequeue();
        }

        var access = new DeviceAccessEvent(
            ++_sequenceNumber,
            offset,
            width,
            direction,
            value,
            _elapsedCycles);
        _recentAccesses.Enqueue(access);
        if (direction == AccessDirection.Read)
        {
            if (_recentReads.Count == ReadCapacity)
            {
                _recentReads.Dequeue();
            }
            _recentReads.Enqueue(access);
        }
        // Any access whose byte range covers a board-status offset is kept. For example, a 4-byte
        // read at 0x0101 spans 0x0101 to 0x0104.
        if (DefaultInputDefinitions.Keys.Any(inputOffset =>
            offset <= inputOffset && offset + width > inputOffset))
        {
            if (_boardStatusAccesses.Count == BoardStatusCapacity)
            {
                _boardStatusAccesses.Dequeue();
            }
            _boardStatusAccesses.Enqueue(access);
        }
        // Keyed by start offset only. A 4-byte access at 0x2C00 counts under 0x2C00 and not under
        // the other three bytes.
        if (!_offsetStatistics.TryGetValue(offset, out var statistics))
        {
            statistics = new FpgaOffsetStatistics();
            _offsetStatistics.Add(offset, statistics);
        }
        if (direction == AccessDirection.Read)
        {
            statistics.ReadCount++;
        }
        else
        {
            statistics.WriteCount++;
        }
        // LastValue holds the whole composed or masked access value, not one byte.
        statistics.LastValue = value;
    }
    private static void ValidateWidth(int width)
    {
        if (width is not (1 or 2 or 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                "Width must be 1, 2, or 4 bytes.");
        }
    }
    /// <summary>
    /// Width 4 passes the value unchanged. ValidateWidth has already excluded other widths.
    /// </summary>
    private static uint MaskValue(int width, uint value) => width switch
    {
        1 => value & 0xFF,
        2 => value & 0xFFFF,
        _ => value
    };
    /// <summary>Saves every mutable FPGA value and access counter. Access histories
    /// and retained transmitted bytes are not saved.</summary>
    internal void SaveState(BinaryWriter writer)
    {
        // RestoreState checks this section tag first.
        StateSection.Write(writer, "FPGA");
        // Saved so that a restore can refuse state made under the other uncatalogued level.
        writer.Write((byte)UncataloguedInputs);
        writer.Write(_registers.Count);
        // Sorted by offset, so identical state always produces identical bytes.
        foreach (var (offset, value) in _registers.OrderBy(item => item.Key))
        {
            writer.Write(offset);
            writer.Write(value);
        }
        writer.Write(_assertedInputs.Count);
        // Ordinal order, for the same reason.
        foreach (var name in _assertedInputs.Order(StringComparer.Ordinal))
        {
            writer.Write(name);
        }
        writer.Write(_decodedLampRows.Length);
        foreach (var row in _decodedLampRows)
        {
            writer.Write(row);
        }
        // The dirty flag is saved, so lamp data written before the save still latches on the next
        // row select.
        writer.Write(_lampBlockDirty);
        writer.Write(_elapsedCycles);
        writer.Write(_sequenceNumber);
        writer.Write(TotalReadCount);
        writer.Write(TotalWriteCount);
        // The field order here must match RestoreState exactly.
        writer.Write(_serialTransmissionCounts[0]);
        writer.Write(_serialTransmissionCounts[1]);
        foreach (var channel in _serialChannels)
        {
            channel.SaveState(writer);
        }
        SecurityMeter.SaveState(writer);
        DisplayDecoderState.Save(_display, writer);
        foreach (var reel in _reels)
        {
            reel.SaveState(writer);
        }
    }
    /// <summary>Restores FPGA state saved by <see cref="SaveState"/>.</summary>
    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "FPGA");
        // Checked before any field changes, so a mismatch leaves the current state untouched.
        var saved = (UncataloguedInputLevel)reader.ReadByte();
        if (saved != UncataloguedInputs)
        {
            throw new StateFormatException(
                $"Machine state was saved with unmodelled switch-bank lines reading " +
                $"{saved.ToString().ToLowerInvariant()}; this cabinet presents " +
                $"{UncataloguedInputs.ToString().ToLowerInvariant()}.");
        }
        // Bytes go straight into storage and bypass WriteByte. No reset request is raised and
        // nothing is re-evaluated; the meter, display and reels restore their own state below.
        _registers.Clear();
        var registerCount = reader.ReadInt32();
        for (var index = 0; index < registerCount; index++)
        {
            _registers[reader.ReadUInt32()] = reader.ReadByte();
        }
        _assertedInputs.Clear();
        var assertedInputCount = reader.ReadInt32();
        for (var index = 0; index < assertedInputCount; index++)
        {
            _assertedInputs.Add(reader.ReadString());
        }
        var rowCount = reader.ReadInt32();
        // The saved row count must match the 16-row matrix.
        if (rowCount != _decodedLampRows.Length)
        {
            throw new StateFormatException(
                $"Machine state carries {rowCount} lamp matrix rows; this build has {_decodedLampRows.Length}.");
        }
        for (var index = 0; index < rowCount; index++)
        {
            _decodedLampRows[index] = reader.ReadUInt32();
        }
        _lampBlockDirty = reader.ReadBoolean();

        _elapsedCycles = reader.ReadInt64();
        _sequenceNumber = reader.ReadInt64();
        TotalReadCount = reader.ReadInt64();
        TotalWriteCount = reader.ReadInt64();
        _serialTransmissionCounts[0] = reader.ReadInt64();
        _serialTransmissionCounts[1] = reader.ReadInt64();
        foreach (var channel in _serialChannels)
        {
            channel.RestoreState(reader);
        }

        SecurityMeter.RestoreState(reader);
        DisplayDecoderState.Restore(_display, reader);
        foreach (var reel in _reels)
        {
            reel.RestoreState(reader);
        }
        // None of these are saved, so they restart empty.
        _recentAccesses.Clear();
        _recentReads.Clear();
        _boardStatusAccesses.Clear();
        _offsetStatistics.Clear();
        _serialTransmissions.Clear();
        _assertedInputScanCounts.Clear();
        _serialTransmissionCounts[2] = 0;
        _serialTransmissionCounts[3] = 0;
        // Re-drives the serial interrupt line from the restored UART state.
        UpdateSerialInterrupt();
    }
}
