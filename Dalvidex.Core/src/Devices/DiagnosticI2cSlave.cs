/*
 * Plays a scripted I2C slave over a 256-byte register file and acknowledges every start and every
 * byte. In a write transfer the first byte becomes the register pointer and each later byte only
 * advances it, so guest data is logged but never changes the register file. Reads return the byte
 * at the pointer and advance it. Tests set contents with SetContent or SetMaskedContent and check
 * them with InspectContent. SaveState and RestoreState carry the register file, the
 * pending-pointer flag and the pointer, while both histories are left out and cleared on restore.
 */
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

/// <summary>
/// Deterministic slave for proving the controller contract without inventing a meter PCB.
/// </summary>
public sealed class DiagnosticI2cSlave : II2cSlave
{
    private const int HistoryCapacity = 64;
    private readonly byte[] _content = new byte[256];
    private readonly BoundedHistory<byte> _registerPointers = new(HistoryCapacity, HistoryCapacity);
    private readonly BoundedHistory<byte> _receivedBytes = new(HistoryCapacity, HistoryCapacity);
    /// <summary>
    /// True only between a write-mode Start and that transfer's first byte; a read Start, that
    /// first byte, or Stop clears it.
    /// </summary>
    private bool _expectRegisterPointer;

    /// <param name="content">Initial register content. When null, the slave starts from all zeros.</param>
    public DiagnosticI2cSlave(byte[]? content = null)
    {
        if (content is not null)
        {
            // A longer array contributes only its first 256 bytes; a shorter one leaves the
            // remaining registers at zero.
            content.AsSpan(0, Math.Min(content.Length, _content.Length)).CopyTo(_content);
        }
    }

    /// <summary>Recent register pointers, oldest first; bounded at 64 so a long capture holds a constant window.</summary>
    public IReadOnlyList<byte> RegisterPointers => _registerPointers.Snapshot();

    /// <summary>Recent received bytes — register pointers and data alike — oldest first, bounded at 64.</summary>
    public IReadOnlyList<byte> ReceivedBytes => _receivedBytes.Snapshot();

    /// <summary>Every register pointer ever received, not just the retained window.</summary>
    public long TotalRegisterPointerCount => _registerPointers.TotalCount;

    /// <summary>Every received byte, register pointers and data alike, that reached this slave.</summary>
    public long TotalReceivedByteCount => _receivedBytes.TotalCount;

    /// <summary>The slave's current register pointer — the register the next read transfers.</summary>
    public byte RegisterPointer => _registerPointer;
    /// <summary>
    /// The pointer is a byte, so every advance wraps: reading at 0xFF returns register 255 and
    /// leaves the pointer at 0.
    /// </summary>
    private byte _registerPointer;

    /// <summary>
    /// Installs bytes a test may later read back out of the slave as current device state — a meter value, not a command. When
    /// <paramref name="content"/> would extend past the end of the register file, the write is refused rather than clipped.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="content"/> would extend past the end of the register file.
    /// </exception>
    public void SetContent(byte register, ReadOnlySpan<byte> content)
    {
        // Because register is a byte, the subtraction never goes negative. Example: register 250
        // leaves room for 6 bytes, so 6 bytes fit through register 255 and 7 throw.
        if (content.Length > _content.Length - register)
        {
            throw new ArgumentOutOfRangeException(nameof(content), "Content exceeds the register file.");
        }

        content.CopyTo(_content.AsSpan(register));
    }

    /// <summary>
    /// Sets or clears <paramref name="mask"/> in the register, so a change shows up wherever the guest then looks.
    /// </summary>
    public void SetMaskedContent(byte register, byte mask, bool high)
    {
        // Bits outside the mask are kept: clearing mask 0x03 in 0x0F gives 0x0C.
        _content[register] = high ? (byte)(_content[register] | mask) : (byte)(_content[register] & ~mask);
    }

    /// <summary>The content byte <paramref name="register"/> holds right now, for a test to assert against after driving the slave.</summary>
    public byte InspectContent(byte register) => _content[register];

    /// <summary>Begins a transfer; the diagnostic slave acknowledges everything.</summary>
    public bool Start(bool read)
    {
        // A read transfer sets no pointer of its own and reads from wherever the last write or
        // read left it.
        _expectRegisterPointer = !read;
        return true;
    }

    /// <summary>Accepts a received byte; in a write, the first byte sets the register pointer and every further byte advances it.</summary>
    public bool WriteByte(byte value)
    {
        _receivedBytes.Add(value);
        if (_expectRegisterPointer)
        {
            _registerPointer = value;
            _registerPointers.Add(value);
            _expectRegisterPointer = false;
        }
        else
        {
            // Data bytes move the pointer on without storing anything.
            _registerPointer++;
        }
        return true;
    }

    /// <summary>
    /// Returns the byte at the current register pointer and advances it.
    /// </summary>
    public byte ReadByte()
    {
        var value = _content[_registerPointer];
        _registerPointer++;
        return value;
    }

    /// <summary>Ends the current transfer.</summary>
    public void Stop()
    {
        _expectRegisterPointer = false;
    }

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "I2CS");
        // The length goes first so RestoreState can reject a different register file size before
        // it reads any bytes.
        writer.Write(_content.Length);
        writer.Write(_content);
        writer.Write(_expectRegisterPointer);
        writer.Write(_registerPointer);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "I2CS");
        var length = reader.ReadInt32();
        if (length != _content.Length)
        {
            throw new StateFormatException($"Machine state carries a {length}-byte I2C slave register file; this build " +
                $"has {_content.Length} bytes.");
        }

        var restored = reader.ReadBytes(length);
        // ReadBytes returns fewer bytes at the end of the stream, so a short read is turned into
        // an exception here.
        if (restored.Length != length)
        {
            throw new EndOfStreamException();
        }

        // Both checks run before this copy, so a mis-sized or truncated register file throws
        // without touching the current registers. Fields are read in the same order SaveState
        // writes them.
        restored.CopyTo(_content, 0);
        _expectRegisterPointer = reader.ReadBoolean();
        _registerPointer = reader.ReadByte();

        // These record what this slave was asked to do, not device state the guest re-reads, so a restore
        // gives later transfers a full window of their own.
        _registerPointers.Clear();
        _receivedBytes.Clear();
    }
}
