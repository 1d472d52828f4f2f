/*
 * Emulates the board's audio codec. Advance turns elapsed board cycles into calls of the host's
 * sample request at the codec rate. The host answers with sample words, and every second word
 * completes a stereo frame pushed into a ring. Read drains the ring. The ring cursors and count
 * are shared under _gate, while the cycle accumulator, the pending left word and the counters are
 * changed outside it. SaveState and RestoreState must write and read the same fields in the same
 * order.
 */
using System.IO;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Audio;

/// <summary>The machine's audio codec, replayed back to the host as sound.</summary>
/// <remarks>
///     The game writes 16-bit sample words to the port at <see cref="SamplePortOffset"/>;
///     two consecutive writes, left then right, make one stereo frame, which goes into a
///     ring the host's reader drains. The volume register is latched and counted but not
///     applied. <see cref="Advance"/> turns board cycles into sample requests at the
///     codec's rate, carrying the remainder exactly across calls.
/// </remarks>
public sealed class PlutoAudioCodec
{
    /// <inheritdoc cref="PlutoAudioCodec"/>
    public const uint SamplePortOffset = 0x104;

    /// <inheritdoc cref="PlutoAudioCodec"/>
    public const uint SamplePortHighOffset = 0x106;

    /// <inheritdoc cref="PlutoAudioCodec"/>
    public const uint VolumeOffset = 0x102;

    /// <inheritdoc cref="PlutoAudioCodec"/>
    public const long BoardClockHz = 40_000_000;

    /// <inheritdoc cref="PlutoAudioCodec"/>
    public const int DefaultSampleRateHz = 32_000;

    /// <inheritdoc cref="PlutoAudioCodec"/>
    public const int ChannelCount = 2;

    private const int DefaultBufferedSeconds = 1;
    private readonly System.Action _sampleRequest;
    private readonly short[] _ring;
    /// <summary>
    /// Board cycles multiplied by the sample rate and not yet turned into a request; kept below
    /// BoardClockHz between calls.
    /// </summary>
    private long _cycleAccumulator;
    /// <summary>
    /// Cursors and count are in shorts, not frames; _count stays even because frames enter two
    /// shorts at a time and Read removes whole frames.
    /// </summary>
    private int _readIndex;
    private int _writeIndex;
    private int _count;
    /// <summary>
    /// First word of a frame, held for its partner; DiscardBuffered keeps it, Reset clears it.
    /// </summary>
    private short _pendingLeft;
    private bool _haveLeft;
    private readonly object _gate = new();

    /// <param name="sampleRequest">
    ///     The host's 'give the mixer its next frame', called once per sample period. It
    ///     is expected to answer with two <see cref="WriteSampleWord"/> calls, left then
    ///     right.
    /// </param>
    public PlutoAudioCodec(System.Action sampleRequest, int sampleRateHz = DefaultSampleRateHz,
        int bufferedSeconds = DefaultBufferedSeconds)
    {
        System.ArgumentNullException.ThrowIfNull(sampleRequest);
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRateHz);
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferedSeconds);
        _sampleRequest = sampleRequest;
        SampleRateHz = sampleRateHz;
        // With the defaults the ring holds 32000 × 2 × 1 = 64000 shorts, or 32000 stereo frames.
        _ring = new short[sampleRateHz * ChannelCount * bufferedSeconds];
    }

    /// <inheritdoc cref="PlutoAudioCodec"/>
    public int SampleRateHz { get; }

    /// <summary>
    ///     Called once per frame the moment it is received — dropped ones included —
    ///     with the left/right pair, before the frame is buffered.
    /// </summary>
    public System.Action<short, short>? FrameObserver { get; set; }

    /// <summary>Sample frames taken into the outgoing buffer since the bus last reset.</summary>
    public long FramesProduced { get; private set; }

    /// <summary>Frames discarded because the consumer had not read the last ones yet.</summary>
    public long FramesDropped { get; private set; }

    /// <summary>
    ///     Sample-register writes since the bus last reset, regardless of whether a frame
    ///     resulted: every other one waits for its partner, and a write that never gets one
    ///     is counted but never becomes <see cref="FramesProduced"/>.
    /// </summary>
    public long PortWriteCount { get; private set; }

    /// <summary>The volume register, last byte written; <c>0</c> after reset.</summary>
    public byte Volume { get; private set; }

    /// <summary>High nibble of <see cref="Volume"/>.</summary>
    public int VolumeHighNibble => Volume >> 4;

    /// <summary>Low nibble of <see cref="Volume"/>.</summary>
    public int VolumeLowNibble => Volume & 0x0F;

    /// <summary>Volume register writes since the bus last reset.</summary>
    public long VolumeWriteCount { get; private set; }

    /// <summary>Frames ready for the host, not yet read.</summary>
    public int BufferedFrameCount
    {
        get
        {
            lock (_gate)
            {
                // _count is in shorts, so halving it gives whole frames.
                return _count / ChannelCount;
            }
        }
    }

    /// <summary>
    ///     True for a byte offset inside the sample port pair, from
    ///     <see cref="SamplePortOffset"/> through <see cref="SamplePortHighOffset"/> + 1.
    /// </summary>
    public static bool IsSamplePortOffset(uint offset)
    {
        // The four byte offsets 0x104 to 0x107 cover both 16-bit words of the port pair.
        return offset is >= SamplePortOffset and < SamplePortOffset + 4;
    }

    /// <summary>Latches a byte the machine wrote to the volume register.</summary>
    public void WriteVolume(byte value)
    {
        Volume = value;
        VolumeWriteCount++;
    }

    /// <summary>
    ///     Accounts for board cycles having gone by: one sample request made for every
    ///     <i>40 MHz ÷ rate</i> that passes in total, carried exactly across calls.
    /// </summary>
    public void Advance(long cycles)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        // Scaling cycles by the rate keeps the remainder exact. At 32 kHz a request falls every
        // 1250 cycles: Advance(3000) adds 96,000,000, makes two requests and leaves 16,000,000,
        // and then Advance(750) reaches 40,000,000 for one more request with nothing left. checked
        // makes an overflowing sum throw.
        _cycleAccumulator = checked(_cycleAccumulator + (cycles * SampleRateHz));
        while (_cycleAccumulator >= BoardClockHz)
        {
            _cycleAccumulator -= BoardClockHz;
            // The request is invoked synchronously, once per elapsed sample period, before Advance
            // returns.
            _sampleRequest();
        }
    }

    /// <summary>
    ///     Receives one 16-bit audio word; every second word completes a left/right frame.
    ///     Normally reached via <see cref="Advance"/> and the sample request; exposed for
    ///     tests as well.
    /// </summary>
    public void WriteSampleWord(ushort value)
    {
        PortWriteCount++;
        // unchecked reinterprets the bits, so 0xFFFF becomes -1 and 0x8000 becomes -32768.
        var word = unchecked((short)value);
        if (!_haveLeft)
        {
            _pendingLeft = word;
            _haveLeft = true;
            return;
        }

        // Cleared before enqueuing, so the next word always starts a new frame, whether or not
        // this one is dropped.
        _haveLeft = false;
        Enqueue(_pendingLeft, word);
    }

    /// <summary>Copies up to <paramref name="destination"/>'s worth of interleaved stereo.</summary>
    /// <returns>Samples written; <c>destination.Length / 2</c> frames at most.</returns>
    public int Read(System.Span<short> destination)
    {
        // An odd destination length leaves its last element untouched.
        var availableFrames = destination.Length / ChannelCount;
        var written = 0;
        lock (_gate)
        {
            // Because _count is even, take is always a whole number of frames.
            var take = System.Math.Min(availableFrames * ChannelCount, _count);
            while (written < take)
            {
                destination[written++] = _ring[_readIndex];
                _readIndex = _readIndex + 1 == _ring.Length ? 0 : _readIndex + 1;
            }
            _count -= written;
        }
        return written;
    }

    /// <summary>
    ///     Empties the output buffer, leaving the sample clock and its partial
    ///     frame alone.
    /// </summary>
    public void DiscardBuffered()
    {
        lock (_gate)
        {
            // The old samples stay in the array but cannot be read, since _count is 0.
            _readIndex = 0;
            _writeIndex = 0;
            _count = 0;
        }
    }

    /// <summary>Returns the codec to its power-on state: silence, and no cycles carried over.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _readIndex = 0;
            _writeIndex = 0;
            _count = 0;
        }
        // Clearing _haveLeft makes the next word written the left half of a new frame.
        _cycleAccumulator = 0;
        _haveLeft = false;
        _pendingLeft = 0;
        FramesProduced = 0;
        FramesDropped = 0;
        PortWriteCount = 0;
        Volume = 0;
        VolumeWriteCount = 0;
    }

    private void Enqueue(short left, short right)
    {
        // Called before the capacity check and outside the lock, so the observer sees every
        // completed frame, dropped ones included, and never runs while holding _gate.
        FrameObserver?.Invoke(left, right);
        lock (_gate)
        {
            // Example: with 63998 of 64000 shorts used, one more frame fits; at 64000 the frame is
            // dropped.
            if (_count + ChannelCount > _ring.Length)
            {
                // The consumer is not keeping up, so the newest frame is dropped.
                FramesDropped++;
                return;
            }
            _ring[_writeIndex] = left;
            // Each cursor step wraps at the ring's end on its own.
            _writeIndex = _writeIndex + 1 == _ring.Length ? 0 : _writeIndex + 1;
            _ring[_writeIndex] = right;
            _writeIndex = _writeIndex + 1 == _ring.Length ? 0 : _writeIndex + 1;
            _count += ChannelCount;
        }
        // Counted only for frames that reached the ring.
        FramesProduced++;
    }

    /// <summary>Writes all the codec's mutable state; the timing constants are not in it.</summary>
    internal void SaveState(BinaryWriter writer)
    {
        // The tag and field order must match RestoreState exactly; the rate comes first so a
        // mismatched machine is refused before anything else is read.
        StateSection.Write(writer, "CODC");
        writer.Write(SampleRateHz);
        writer.Write(_cycleAccumulator);
        writer.Write(_pendingLeft);
        writer.Write(_haveLeft);
        writer.Write(FramesProduced);
        writer.Write(FramesDropped);
        writer.Write(PortWriteCount);
        writer.Write(Volume);
        writer.Write(VolumeWriteCount);
        lock (_gate)
        {
            // The whole ring is written with its cursors, so a restore brings back the same unread
            // samples in the same places.
            writer.Write(_ring.Length);
            writer.Write(_readIndex);
            writer.Write(_writeIndex);
            writer.Write(_count);
            foreach (var sample in _ring)
            {
                writer.Write(sample);
            }
        }
    }

    /// <remarks>
    ///     Both constructor parameters are compared rather than applied: a saved cycle
    ///     boundary counted on one clock does not land on the same instant under another.
    /// </remarks>
    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "CODC");
        var sampleRateHz = reader.ReadInt32();
        // Example: a state saved at 48000 Hz is refused on a 32000 Hz machine, because the stored
        // cycle remainder was scaled by the old rate.
        if (sampleRateHz != SampleRateHz)
        {
            throw new StateFormatException(
                $"Machine state was saved at a {sampleRateHz} Hz codec rate; this machine runs at {SampleRateHz} Hz.");
        }
        var cycleAccumulator = reader.ReadInt64();
        var pendingLeft = reader.ReadInt16();
        var haveLeft = reader.ReadBoolean();
        var framesProduced = reader.ReadInt64();
        var framesDropped = reader.ReadInt64();
        var portWriteCount = reader.ReadInt64();
        var volume = reader.ReadByte();
        var volumeWriteCount = reader.ReadInt64();

        // The ring length is sample rate × 2 × buffered seconds, so this check also refuses a
        // different buffered-seconds setting.
        var ringSamples = reader.ReadInt32();
        if (ringSamples != _ring.Length)
        {
            throw new StateFormatException(
                $"Machine state carries a {ringSamples}-sample audio ring; this machine has {_ring.Length}.");
        }

        var readIndex = reader.ReadInt32();
        var writeIndex = reader.ReadInt32();
        var count = reader.ReadInt32();
        // Read into a fresh array so the live ring is changed only after the cursor checks.
        var ring = new short[ringSamples];
        for (var i = 0; i < ringSamples; i++)
        {
            ring[i] = reader.ReadInt16();
        }

        // Validated before anything is applied, so a rejected restore leaves the audio
        // untouched rather than half a ring.
        if (readIndex < 0 || readIndex >= ringSamples || writeIndex < 0 || writeIndex >= ringSamples ||
            count < 0 || count > ringSamples)
        {
            throw new StateFormatException("Machine state carries an invalid audio ring cursor.");
        }

        _cycleAccumulator = cycleAccumulator;
        _pendingLeft = pendingLeft;
        _haveLeft = haveLeft;
        FramesProduced = framesProduced;
        FramesDropped = framesDropped;
        PortWriteCount = portWriteCount;
        Volume = volume;
        VolumeWriteCount = volumeWriteCount;

        // Applied under the lock so Read never sees new samples with old cursors.
        lock (_gate)
        {
            ring.CopyTo(_ring, 0);
            _readIndex = readIndex;
            _writeIndex = writeIndex;
            _count = count;
        }
    }
}
