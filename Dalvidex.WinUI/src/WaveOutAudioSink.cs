/*
 * Plays one board's sound through the Windows multimedia waveOut API. A feeder thread keeps a ring
 * of buffers queued on the device: each buffer the device hands back (its header marked done, the
 * device's event set) is refilled with the codec's interleaved stereo, the board's machine sounds
 * are mixed in on top, the engine volume is applied, and the buffer is written again. While the
 * sink is disabled the codec is still drained, so nothing stale plays when sound comes back, and
 * the buffers carry silence. What the sink does (the format it opened, the switches between heard
 * and silent, the buffers the codec could not fill) goes to its own audio log.
 */
using System.Runtime.InteropServices;
using Dalvidex.Core.Audio;

namespace Dalvidex.WinUI;

/// <summary>
/// A waveOut device fed from a <see cref="PlutoAudioCodec"/> and a <see cref="MachineSoundMixer"/>.
/// </summary>
internal sealed unsafe class WaveOutAudioSink : IDisposable
{
    private const int BufferCount = 4;
    private const int BufferMilliseconds = 20;
    private const uint WaveMapper = unchecked((uint)-1);
    private const ushort WaveFormatPcm = 1;
    private const uint CallbackEvent = 0x0005_0000;
    private const uint HeaderDone = 0x0000_0001;
    private const int NoError = 0;

    private readonly PlutoAudioCodec _codec;
    private readonly MachineSoundMixer _mechanical;
    private readonly StreamWriter _log;
    private readonly AutoResetEvent _bufferDone = new(false);
    private readonly Thread _feeder;
    private readonly WaveHeader*[] _headers = new WaveHeader*[BufferCount];
    private readonly int _samplesPerBuffer;
    private readonly int _framesPerBuffer;
    private nint _device;
    private volatile bool _enabled;
    private volatile int _volume = 100;
    private volatile bool _stopping;
    private bool _disposed;
    private long _starvedBuffers;

    /// <summary>
    /// Opens the default output device at the codec's rate and starts feeding it.
    /// </summary>
    /// <exception cref="InvalidOperationException">The device could not be opened.</exception>
    public WaveOutAudioSink(PlutoAudioCodec codec, MachineSoundMixer mechanical, string logPath)
    {
        ArgumentNullException.ThrowIfNull(codec);
        ArgumentNullException.ThrowIfNull(mechanical);
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        _codec = codec;
        _mechanical = mechanical;
        _log = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
        _framesPerBuffer = codec.SampleRateHz * BufferMilliseconds / 1000;
        _samplesPerBuffer = _framesPerBuffer * PlutoAudioCodec.ChannelCount;

        var format = new WaveFormat
        {
            FormatTag = WaveFormatPcm,
            Channels = PlutoAudioCodec.ChannelCount,
            SamplesPerSecond = (uint)codec.SampleRateHz,
            BlockAlign = PlutoAudioCodec.ChannelCount * sizeof(short),
            BitsPerSample = 16,
        };
        format.AverageBytesPerSecond = format.SamplesPerSecond * format.BlockAlign;
        int result;
        try
        {
            result = waveOutOpen(out _device, WaveMapper, ref format,
                _bufferDone.SafeWaitHandle.DangerousGetHandle(), 0, CallbackEvent);
        }
        catch
        {
            _log.Dispose();
            throw;
        }

        if (result != NoError)
        {
            Log($"open failed: waveOutOpen returned {result}");
            _log.Dispose();
            throw new InvalidOperationException($"No audio output: waveOutOpen returned {result}.");
        }

        Log($"open {codec.SampleRateHz} Hz, {PlutoAudioCodec.ChannelCount} channels, 16-bit, " +
            $"{BufferCount} buffers of {_framesPerBuffer} frames");
        uint bytes = (uint)(_samplesPerBuffer * sizeof(short));
        for (int index = 0; index < BufferCount; index++)
        {
            WaveHeader* header = (WaveHeader*)NativeMemory.AllocZeroed((nuint)sizeof(WaveHeader));
            header->Data = (nint)NativeMemory.AllocZeroed(bytes);
            header->BufferLength = bytes;
            waveOutPrepareHeader(_device, header, (uint)sizeof(WaveHeader));
            // Marked done by hand, so the feeder fills and writes it on its first pass.
            header->Flags |= HeaderDone;
            _headers[index] = header;
        }

        _feeder = new Thread(Feed) { IsBackground = true, Name = "DALVIDEX audio" };
        _feeder.Start();
    }

    /// <summary>Whether the board is heard; while false the device plays silence.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (value != _enabled)
            {
                _enabled = value;
                Log(value ? "audible" : "silent");
            }
        }
    }

    /// <summary>Output level 0-100, applied to the mixed samples.</summary>
    public int Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0, 100);
    }

    private void Feed()
    {
        while (!_stopping)
        {
            foreach (WaveHeader* header in _headers)
            {
                if ((Volatile.Read(ref header->Flags) & HeaderDone) == 0)
                {
                    continue;
                }

                // waveOutWrite clears the done flag and queues the buffer behind the others.
                Fill(new Span<short>((void*)header->Data, _samplesPerBuffer));
                waveOutWrite(_device, header, (uint)sizeof(WaveHeader));
            }

            // Woken as each buffer comes back; the timeout only bounds how late a stop is seen.
            _bufferDone.WaitOne(BufferMilliseconds * 2);
        }
    }

    private void Fill(Span<short> buffer)
    {
        // The codec is drained whether or not the board is heard.
        int read = _codec.Read(buffer);
        buffer[read..].Clear();
        if (!_enabled)
        {
            buffer.Clear();
            return;
        }

        if (read < buffer.Length)
        {
            // Emulation fell behind the device: the rest of the buffer is silence. The first short
            // buffer and every fiftieth after it are logged.
            _starvedBuffers++;
            if (_starvedBuffers % 50 == 1)
            {
                Log($"underrun: codec supplied {read / PlutoAudioCodec.ChannelCount} of {_framesPerBuffer} frames " +
                    $"({_starvedBuffers} short buffers)");
            }
        }

        _mechanical.Mix(buffer);
        int volume = _volume;
        if (volume < 100)
        {
            for (int index = 0; index < buffer.Length; index++)
            {
                buffer[index] = (short)(buffer[index] * volume / 100);
            }
        }
    }

    private void Log(string line)
    {
        lock (_log)
        {
            _log.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");
        }
    }

    /// <summary>Stops the feeder, returns every buffer and closes the device and the log.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stopping = true;
        _bufferDone.Set();
        _feeder.Join();
        waveOutReset(_device);
        foreach (WaveHeader* header in _headers)
        {
            waveOutUnprepareHeader(_device, header, (uint)sizeof(WaveHeader));
            NativeMemory.Free((void*)header->Data);
            NativeMemory.Free(header);
        }

        waveOutClose(_device);
        _bufferDone.Dispose();
        Log($"close: {_codec.FramesProduced} frames produced, {_codec.FramesDropped} dropped, " +
            $"{_starvedBuffers} short buffers");
        _log.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSecond;
        public uint AverageBytesPerSecond;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort ExtraSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public nint User;
        public uint Flags;
        public uint Loops;
        public nint Next;
        public nint Reserved;
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out nint device, uint deviceId, ref WaveFormat format,
        nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint device, WaveHeader* header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint device, WaveHeader* header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint device, WaveHeader* header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint device);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint device);
}
