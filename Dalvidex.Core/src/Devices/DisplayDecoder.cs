/*
 * Turns the guest's display traffic into text, graphics and status. Writes to 0x2D00 (clock),
 * 0x2D01 (data) and 0x2D02 are assembled bit by bit into display bytes. ConsumeDisplayByte routes
 * each byte first to a pending bulk graphic fill, then to a pending cell definition, then to a
 * pending cell index, and only then treats it as a command or as text for a 16-cell line. UART
 * channel 0 bytes are gathered into checksummed frames that carry identification, configuration or
 * status. Reset leaves event subscribers attached.
 */
namespace Dalvidex.Core.Devices;

public sealed class DisplayDecoder
{
    public const int ColumnCount = 16;
    private const byte DisplayEnableCommand = 0xAF;
    private const byte DisplayHomeCommand = 0xC0;
    private const byte DisplayBrightnessCommandBase = 0xE0;
    private const byte GraphicBulkCommand = 0xB3;
    private const byte GraphicCellCommand = 0xB1;
    private const int DisplayHistoryCapacity = 320;
    /// <summary>
    /// A frame whose length byte exceeds this is dropped before any payload is gathered.
    /// </summary>
    private const int MaximumUartPayloadLength = 64;

    /// <summary>Width of one character cell in the 96-column graphic frame.</summary>
    public const int ColumnsPerCell = 6;

    /// <summary>Columns in the graphic frame.</summary>
    public const int GraphicColumnCount = 96;

    /// <summary>
    /// Each cell is a string rather than a char so that a full stop can join the cell before it and
    /// byte 0x7C can show as a pound sign.
    /// </summary>
    private readonly string[] _cells = Enumerable.Repeat(" ", ColumnCount).ToArray();

    /// <summary>
    /// Graphic frame shadow: 96 columns × 8 pixel rows. Filled by opcode 0xB3 (bulk fill) and
    /// 0xB1 (per-cell update, 96 = 16 cells × 6 columns). Byte n = column n, bit k = row k (LSB = top).
    /// Retained across the 0xC0 home command.
    /// </summary>
    private readonly byte[] _graphicColumns = new byte[96];

    /// <summary>
    /// Occurrence-based history of the most recent display bytes, oldest first, bounded at 320. These are
    /// decoded display events, not a raw clock/data wire capture.
    /// </summary>
    private readonly Queue<byte> _recentDisplayBytes = new(DisplayHistoryCapacity);
    /// <summary>
    /// A bit is sampled only on a low-to-high clock write that follows a low clock write, and only
    /// if data has been written since the previous bit.
    /// </summary>
    private bool _dataHigh;
    private bool _clockHigh;
    private bool _clockLowSeen;
    private bool _dataWrittenSinceSample;
    private readonly List<byte> _uartFrame = new();
    private byte _displayShiftRegister;
    private int _displayBitCount;
    private int _displayCursor;
    private bool _displayEnabled;
    /// <summary>
    /// These track how many bytes a 0xB3 fill still needs and the column the next one lands in.
    /// </summary>
    private int _graphicFillRemaining;
    private int _graphicFillIndex;

    /// <summary>
    /// 0xB1's cell-define path: the byte after 0xB1 selects which 6-column cell the next 6 data bytes overwrite,
    /// unlike 0xB3's all-at-once fill.
    /// </summary>
    private int _cellDefineRemaining;
    private int _cellDefineColumnBase;
    private bool _cellIndexPending;
    /// <summary>
    /// Total bytes the current UART frame needs: the payload length plus the opcode, length and
    /// checksum bytes.
    /// </summary>
    private int _uartExpectedLength;

    /// <summary>
    /// Raised once per decoded 8-bit display byte, with the byte and the emulated cycle of the clock-register
    /// access that completed it. Includes command bytes, not only printable character-cell data, so a consumer
    /// counting these answers "how many display bytes decoded" rather than "how many characters painted".
    /// </summary>
    public event Action<byte, long>? DisplayByteDecoded;

    public string Text => string.Concat(_cells);

    /// <summary>
    /// Characters of <paramref name="text"/> that each occupy a character cell of their own, counting a comma
    /// or full stop sharing its cell with the character before it as part of that one cell.
    /// </summary>
    public static int CellCount(string text)
    {
        // Example: "12.5" counts 3, because the full stop shares the cell of the 2.
        ArgumentNullException.ThrowIfNull(text);
        var count = 0;
        foreach (var character in text)
        {
            if (!RidesWithPreviousCell(character))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The portion of <paramref name="text"/> that falls within <paramref name="cells"/> character cells
    /// starting <paramref name="offset"/> cells in, applying the same character-to-shared-cell rule
    /// <see cref="CellCount"/> counts by: a comma or full stop is counted with, and included alongside,
    /// the character cell it shares, not a cell of its own.
    /// </summary>
    /// <remarks>
    /// <paramref name="offset"/> 0 with <paramref name="cells"/> covering the whole of
    /// <paramref name="text"/> returns the text unchanged.
    /// </remarks>
    public static string SliceCells(string text, int offset, int cells)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (offset <= 0 && CellCount(text) <= cells)
        {
            return text;
        }

        var slice = new System.Text.StringBuilder(text.Length);
        // Starting at -1 makes the first cell-owning character ordinal 0. A leading comma or full
        // stop keeps -1, so it is left out whenever offset is 0 or more.
        var ordinal = -1;
        foreach (var character in text)
        {
            if (!RidesWithPreviousCell(character))
            {
                ordinal++;
            }

            // A comma or full stop keeps the ordinal of the character before it, so it is taken
            // exactly when that cell is. Example: ("12.34", 1, 2) gives "2.3".
            if (ordinal >= offset && ordinal < offset + cells)
            {
                slice.Append(character);
            }
        }

        return slice.ToString();
    }

    private static bool RidesWithPreviousCell(char character) => character is ',' or '.';

    public bool IsGraphicMode { get; private set; }

    /// <summary>
    /// Raised after each complete bulk graphic frame (opcode 0xB3), with a snapshot copy of the 96-column
    /// frame buffer. Not raised for per-cell updates.
    /// </summary>
    public event Action<byte[]>? GraphicFrameDecoded;

    /// <summary>Returns a copy of the current graphic frame buffer: 96 columns, byte n = column n,
    /// bit k = row k (LSB = top row).</summary>
    public byte[] SnapshotGraphicColumns() => _graphicColumns.ToArray();

    public long DisplayByteCount { get; private set; }
    public long DisplayRewriteCount { get; private set; }
    public long LastDisplayCycle { get; private set; }
    public string? MachineIdentification { get; private set; }
    public byte[]? Configuration { get; private set; }
    public ushort? StatusCode { get; private set; }
    public string? StatusText { get; private set; }
    public long ValidUartFrameCount { get; private set; }
    public long InvalidUartFrameCount { get; private set; }
    public string[] SnapshotCells() => _cells.ToArray();

    /// <summary>
    /// The bounded, oldest-first history of decoded display bytes. Length is bounded at 320; this is an
    /// occurrence-based decoded-byte history, not a sample of a raw clock/data wire trace.
    /// </summary>
    public IReadOnlyList<byte> SnapshotRecentDisplayBytes() => _recentDisplayBytes.ToArray();

    public void ConsumeRegisterWrite(uint offset, byte value, long cycle)
    {
        switch (offset)
        {
            case 0x2D00:
                ConsumeClock(value != 0, cycle);
                break;
            case 0x2D01:
                _dataHigh = value != 0;
                _dataWrittenSinceSample = true;
                break;
            case 0x2D02:
                // Discards a partly assembled byte and disarms sampling, but leaves the last clock
                // level as it was.
                _displayShiftRegister = 0;
                _displayBitCount = 0;
                _clockLowSeen = false;
                _dataWrittenSinceSample = false;
                break;
        }
    }

    public void ConsumeUartByte(int channel, byte value)
    {
        // Bytes on any channel but 0 are ignored.
        if (channel != 0)
        {
            return;
        }

        if (_uartFrame.Count == 0)
        {
            // The first byte must be an opcode from 96 to 111 (0x60 to 0x6F); anything else is
            // dropped, so the decoder skips bytes until one fits.
            if (value is >= GraphicColumnCount and <= 111)
            {
                _uartFrame.Add(value);
            }
            return;
        }

        if (_uartFrame.Count == 1)
        {
            // An oversized length discards the opcode as well and is not counted as an invalid
            // frame.
            if (value > MaximumUartPayloadLength)
            {
                _uartFrame.Clear();
                return;
            }

            _uartFrame.Add(value);
            // Example: length 3 expects 6 bytes in all; length 0 expects 3, so the next byte is
            // already the checksum.
            _uartExpectedLength = value + 3;
            return;
        }

        _uartFrame.Add(value);
        if (_uartFrame.Count < _uartExpectedLength)
        {
            return;
        }

        // The frame is cleared whether its checksum passed or not, so the next byte is read as an
        // opcode.
        DecodeUartFrame();
        _uartFrame.Clear();
        _uartExpectedLength = 0;
    }

    public void Reset()
    {
        Array.Fill(_cells, " ");
        Array.Clear(_graphicColumns);
        _uartFrame.Clear();
        _dataHigh = false;
        _clockHigh = false;
        _clockLowSeen = false;
        _dataWrittenSinceSample = false;
        _displayShiftRegister = 0;
        _displayBitCount = 0;
        _displayCursor = 0;
        _displayEnabled = false;
        IsGraphicMode = false;
        _graphicFillRemaining = 0;
        _graphicFillIndex = 0;
        _cellDefineRemaining = 0;
        _cellDefineColumnBase = 0;
        _cellIndexPending = false;
        _recentDisplayBytes.Clear();
        _uartExpectedLength = 0;
        DisplayByteCount = 0;
        DisplayRewriteCount = 0;
        LastDisplayCycle = 0;
        MachineIdentification = null;
        Configuration = null;
        StatusCode = null;
        StatusText = null;
        ValidUartFrameCount = 0;
        InvalidUartFrameCount = 0;
    }

    private void ConsumeClock(bool high, long cycle)
    {
        // A low clock write arms the next rising edge; writing high while already high never
        // samples.
        if (!high)
        {
            _clockLowSeen = true;
        }
        else if (!_clockHigh && _clockLowSeen && _dataWrittenSinceSample)
        {
            // Bits arrive most significant first, with the data line inverted.
            _displayShiftRegister = (byte)((_displayShiftRegister << 1) | (_dataHigh ? 0 : 1));
            _displayBitCount++;
            _clockLowSeen = false;
            _dataWrittenSinceSample = false;
            // Example: eight sampled edges with the data line written 0 each time assemble 0xFF.
            if (_displayBitCount == 8)
            {
                ConsumeDisplayByte(_displayShiftRegister, cycle);
                _displayShiftRegister = 0;
                _displayBitCount = 0;
            }
        }

        _clockHigh = high;
    }

    private void ConsumeDisplayByte(byte value, long cycle)
    {
        // Every byte, graphic data and commands included, is counted, stamped, logged and raised
        // before it is routed.
        DisplayByteCount++;
        LastDisplayCycle = cycle;
        AddDisplayHistory(value);
        DisplayByteDecoded?.Invoke(value, cycle);
        // The pending states are checked in this order, so graphic and cell bytes are never read
        // as commands or text.
        if (_graphicFillRemaining > 0)
        {
            // The 96 bytes fill columns 0 to 95 in order; graphic mode is set and the frame event
            // raised only after the last one.
            _graphicColumns[_graphicFillIndex++] = value;
            _graphicFillRemaining--;
            if (_graphicFillRemaining == 0)
            {
                IsGraphicMode = true;
                GraphicFrameDecoded?.Invoke(SnapshotGraphicColumns());
            }
            return;
        }

        if (_cellDefineRemaining > 0)
        {
            // The column is the base plus 6 minus the remaining count: cell 2 has base 12, so its
            // six bytes land in columns 12 to 17.
            _graphicColumns[_cellDefineColumnBase + (ColumnsPerCell - _cellDefineRemaining)] = value;
            _cellDefineRemaining--;
            if (_cellDefineRemaining == 0)
            {
                // A cell update turns graphic mode on but raises no frame event.
                IsGraphicMode = true;
            }
            return;
        }

        if (_cellIndexPending)
        {
            // Cell indexes above 15 are clamped, so 200 rewrites cell 15, which is columns 90 to
            // 95.
            var cell = Math.Min((int)value, ColumnCount - 1);
            _cellDefineColumnBase = cell * ColumnsPerCell;
            _cellDefineRemaining = ColumnsPerCell;
            _cellIndexPending = false;
            return;
        }

        // Bytes from 0xE0 up (brightness and the like) are commands, never printable text.
        if (value >= DisplayBrightnessCommandBase)
        {
            return;
        }

        switch (value)
        {
            case DisplayEnableCommand:
                _displayEnabled = true;
                break;
            case DisplayHomeCommand:
                // Home moves the cursor without clearing any cells, so shorter new text leaves
                // earlier characters after it; the graphic buffer is kept.
                _displayCursor = 0;
                DisplayRewriteCount++;
                IsGraphicMode = false;
                break;
            case GraphicBulkCommand:
                _graphicFillRemaining = GraphicColumnCount;
                _graphicFillIndex = 0;
                break;
            case GraphicCellCommand:
                _cellIndexPending = true;
                break;
            default:
                WritePrintable(value);
                break;
        }
    }

    private void WritePrintable(byte value)
    {
        // Text is dropped until 0xAF has been seen since the last Reset. Bytes outside 0x20 to
        // 0x7E, including unhandled ones from 0x80 up, never reach a cell.
        if (!_displayEnabled || value is < 0x20 or > 0x7E)
        {
            return;
        }

        // A full stop joins the previous cell unless that cell already ends with one: "1" then "."
        // gives "1." without moving the cursor, and a second "." takes a cell of its own. This
        // also works with the cursor past the last cell.
        if (value == 0x2E && _displayCursor > 0 && !_cells[_displayCursor - 1].EndsWith('.'))
        {
            _cells[_displayCursor - 1] += ".";
            return;
        }

        // Characters past the sixteenth are dropped until a home command moves the cursor back.
        if (_displayCursor >= ColumnCount)
        {
            return;
        }

        _cells[_displayCursor] = value == 0x7C ? "£" : ((char)value).ToString();
        _displayCursor++;
    }

    private void AddDisplayHistory(byte value)
    {
        if (_recentDisplayBytes.Count == DisplayHistoryCapacity)
        {
            _recentDisplayBytes.Dequeue();
        }

        _recentDisplayBytes.Enqueue(value);
    }

    private void DecodeUartFrame()
    {
        // The checksum is the low byte of the sum of every byte but the last. Example: opcode
        // 0x64, length 2 and payload 0x01 0x02 need checksum 0x69.
        var sum = _uartFrame.Take(_uartFrame.Count - 1).Aggregate(0, static (sum, item) => (sum + item) & 0xFF);
        if (_uartFrame[^1] != sum)
        {
            InvalidUartFrameCount++;
            return;
        }
        ValidUartFrameCount++;
        var opcode = _uartFrame[0];
        // The payload is the length byte's count of bytes after the opcode and length, which
        // leaves out the checksum.
        var payload = _uartFrame.Skip(2).Take(_uartFrame[1]).ToArray();
        switch (opcode)
        {
            // Other opcodes in the accepted range count as valid frames but change nothing.
            case 0x60:
                MachineIdentification = DecodeAscii(payload);
                break;
            case 0x62:
                Configuration = payload;
                break;
            case 0x64:
                // A status payload shorter than two bytes leaves the previous status in place.
                if (payload.Length >= 2)
                {
                    // The code is big-endian: payload 0x12 0x34 gives status 0x1234.
                    StatusCode = (ushort)((payload[0] << 8) | payload[1]);
                    StatusText = DecodeAscii(payload.AsSpan(2)).TrimEnd();
                }
                break;
        }
    }

    private static string DecodeAscii(ReadOnlySpan<byte> bytes)
    {
        var text = new System.Text.StringBuilder(bytes.Length);
        foreach (var value in bytes)
        {
            // Bytes outside printable ASCII become NUL characters, so the text keeps the payload's
            // length.
            text.Append((char)(value is >= 32 and <= 126 ? value : 0));
        }

        return text.ToString();
    }
}
