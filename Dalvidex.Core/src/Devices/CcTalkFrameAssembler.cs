/*
 * Splits a byte stream into frames using the length byte: a frame is complete once that byte's
 * value plus five bytes have arrived.
 */
namespace Dalvidex.Core.Devices;

public sealed class CcTalkFrameAssembler
{
    private readonly List<byte> _request = [];
    private int _expectedLength;
    private const int OverheadBytes = 5;

    public byte[]? Accept(byte value)
    {
        _request.Add(value);
        if (_request.Count == 2)
        {
            _expectedLength = _request[1] + OverheadBytes;
        }
        // Until the second byte arrives the expected length is zero, so nothing can complete; a
        // length byte of 2 completes the frame on its seventh byte.
        if (_expectedLength == 0 || _request.Count < _expectedLength)
        {
            return null;
        }
        byte[] complete = _request.ToArray();
        _request.Clear();
        _expectedLength = 0;
        return complete;
    }

    public void Reset()
    {
        _request.Clear();
        _expectedLength = 0;
    }

    /// <summary>The bytes accepted so far of an unfinished frame; empty between frames.</summary>
    public IReadOnlyList<byte> Pending => _request;

    /// <summary>Restores a state the emulator saved to disk. Nothing is executing against this
    /// instance: the caller has stopped the run before restoring.</summary>
    public void Restore(IReadOnlyList<byte> pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        _request.Clear();
        _request.AddRange(pending);
        // The expected length is rebuilt from the pending length byte, so a restore partway
        // through a frame resumes at the same point.
        _expectedLength = _request.Count >= 2 ? _request[1] + OverheadBytes : 0;
    }
}
