/*
 * Parses a RIFF/WAVE stream chunk by chunk, keeping the fmt fields and the data bytes, then
 * accepts only 16-bit PCM mono or stereo. Each stereo frame is averaged to one sample, and the
 * result is linearly resampled when the source rate differs from the output rate.
 * NormaliseLoudness works separately on a decoded array: it measures RMS and peak, derives a
 * capped gain and rewrites the samples in place through a tanh curve. Both halves use FullScale to
 * convert between integer samples and the range -1 to 1.
 */
using System.Buffers.Binary;

namespace Dalvidex.Core.Audio;

/// <summary>
/// Decodes canonical PCM WAV data to the emulator's mono signed 16-bit PCM.  Loudness
/// is based on the full-duration RMS (root mean square) of the decoded waveform.  The
/// gain is capped by a maximum factor, and a tanh ceiling keeps peaks below full scale.
/// </summary>
public static class WavPcm
{
    /// <summary>
    /// Dividing by 32768 maps any short into [-1, 1), so short.MinValue becomes exactly -1.
    /// </summary>
    private const double FullScale = 32768.0;

    /// <summary>Loads a WAV file as mixed mono PCM at the emulator output rate.</summary>
    public static short[] Load(string path, int outputSampleRateHz)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The stream is disposed when the overload below returns or throws.
        using var stream = File.OpenRead(path);
        return Load(stream, outputSampleRateHz);
    }

    /// <summary>Loads a WAV file as mixed mono PCM at the emulator output rate.</summary>
    public static short[] Load(Stream stream, int outputSampleRateHz)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputSampleRateHz);
        // Seeking is required because the chunk loop compares Position with Length and jumps over
        // chunk bodies.
        if (!stream.CanRead || !stream.CanSeek)
            throw new InvalidDataException("A WAV stream must be readable and seekable.");

        // The 12-byte RIFF header holds the tag, a size field that is not checked, and the WAVE
        // form type.
        Span<byte> header = stackalloc byte[12];
        ReadExactly(stream, header);
        if (!header[..4].SequenceEqual("RIFF"u8) || !header[8..].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Not a RIFF/WAVE file.");

        ushort audioFormat = 0;
        ushort channels = 0;
        int sourceRate = 0;
        ushort bitsPerSample = 0;
        byte[]? data = null;
        var hasFormat = false;
        Span<byte> chunkHeader = stackalloc byte[8];
        Span<byte> fmt = stackalloc byte[16];
        // The loop stops once fewer than eight bytes remain, so a short trailing fragment is
        // ignored rather than rejected.
        while (stream.Position + chunkHeader.Length <= stream.Length)
        {
            ReadExactly(stream, chunkHeader);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader[4..]);
            // The chunk end is computed before the body is read, so unknown chunks and any unread
            // tail of a long fmt chunk are skipped in one seek.
            var next = stream.Position + length;
            if (next > stream.Length) throw new InvalidDataException("A WAV chunk extends beyond the end of the stream.");
            if (chunkHeader[..4].SequenceEqual("fmt "u8))
            {
                // Only the first 16 fmt bytes are read, and any extension bytes are passed over.
                if (length < 16) throw new InvalidDataException("The WAV fmt chunk is too short.");
                ReadExactly(stream, fmt);
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                // The rate is read as signed, so a value above int.MaxValue turns negative and
                // fails the format check below.
                sourceRate = BinaryPrimitives.ReadInt32LittleEndian(fmt[4..]);
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
                hasFormat = true;
            }
            else if (chunkHeader[..4].SequenceEqual("data"u8))
            {
                // This cap keeps the length usable as an array size.
                if (length > int.MaxValue) throw new InvalidDataException("The WAV data chunk is too large.");
                // A later fmt or data chunk overwrites an earlier one, so the last of each wins.
                data = new byte[(int)length];
                ReadExactly(stream, data);
            }
            // RIFF pads odd-length chunks to even length: a 7-byte body is followed by one pad
            // byte, so the next header starts 8 bytes on.
            stream.Position = next + (length & 1);
        }
        if (!hasFormat || data is null)
            throw new InvalidDataException("A WAV file requires both a fmt and a data chunk.");
        // Format code 1 is uncompressed PCM.
        if (audioFormat != 1 || bitsPerSample != 16 || channels is not (1 or 2) || sourceRate <= 0)
            throw new InvalidDataException("Only 16-bit PCM mono or stereo WAV files are supported.");

        var frameBytes = channels * 2;
        // A stereo frame is 4 bytes, so 10 data bytes fail here, as does an empty data chunk.
        if (data.Length == 0 || data.Length % frameBytes != 0)
            throw new InvalidDataException("The WAV data is not aligned to whole sample frames.");

        var frames = data.Length / frameBytes;
        var mono = new short[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            var position = frame * frameBytes;
            var left = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(position, 2));
            // Stereo is summed as int and halved with truncation toward zero: 3 and 4 give 3, and
            // two samples of -32768 give -32768 without overflow.
            mono[frame] = channels == 1
                ? left
                : (short)((left + BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(position + 2, 2))) / 2);
        }
        // At equal rates the decoded array itself is returned.
        return sourceRate == outputSampleRateHz ? mono : Resample(mono, sourceRate, outputSampleRateHz);
    }

    /// <summary>
    /// Applies bounded full-duration RMS gain followed by an odd tanh ceiling.
    /// </summary>
    public static double NormaliseLoudness(
        short[] pcm,
        double targetRms = 0.25,
        double ceiling = 0.98,
        double maxGain = 24.0)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetRms);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ceiling);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxGain);

        // One pass gathers the normalised sum of squares and the integer peak magnitude.
        var squareSum = 0.0;
        var peak = 0;
        foreach (var sampleInt in pcm)
        {
            var sample = sampleInt / FullScale;
            squareSum += sample * sample;
            // Widening to int first keeps Math.Abs from throwing on -32768.
            var absolute = Math.Abs((int)sampleInt);
            if (absolute > peak) peak = absolute;
        }
        // Empty or silent input is left untouched with gain 1, which also avoids dividing by a
        // zero RMS.
        if (pcm.Length == 0 || peak == 0) return 1.0;
        var rms = Math.Sqrt(squareSum / pcm.Length);
        // Preserve waves that already match while still raising quiet sources.
        var gain = Math.Min(targetRms / rms, maxGain);
        // If the gain is within 1% of unity and the peak is already under the ceiling, the samples
        // stay as they are and the method reports 1, not the computed gain.
        if (Math.Abs(gain - 1.0) < 0.01 && peak / FullScale <= ceiling) return 1.0;

        // With the default 0.98 the ceiling is 32112.64 in sample units.
        var scaledCeiling = ceiling * FullScale;
        for (var i = 0; i < pcm.Length; i++)
        {
            // C·tanh(x·g/C) stays close to x·g for small values and approaches C without reaching
            // it, so peaks bend rather than clip. For example, 16000 at gain 4 gives 64000 /
            // 32112.64 ≈ 1.993, tanh ≈ 0.9635 and y ≈ 30940. Every sample passes through the
            // curve, even when this pass runs only because the peak exceeds the ceiling.
            var y = scaledCeiling * Math.Tanh(pcm[i] * gain / scaledCeiling);
            // The clamp holds the result in short range when ceiling is above 1.
            pcm[i] = (short)Math.Clamp(Math.Round(y, MidpointRounding.AwayFromZero), short.MinValue, short.MaxValue);
        }
        // The returned value is the linear gain applied before the curve.
        return gain;
    }

    private static short[] Resample(short[] mono, int sourceRateHz, int outputRateHz)
    {
        // The length scales with the rate ratio and is at least 1: 44100 samples converted from
        // 44100 Hz to 22050 Hz give 22050.
        var outputLength = Math.Max(1, (int)Math.Round(mono.Length * (double)outputRateHz / sourceRateHz,
            MidpointRounding.AwayFromZero));
        var data = new short[outputLength];
        var ratio = (double)sourceRateHz / outputRateHz;
        for (var i = 0; i < data.Length; i++)
        {
            // This is the position in source samples: with ratio 0.5, output 3 lands at 1.5 and
            // blends samples 1 and 2 equally.
            var source = i * ratio;
            // Both indices are clamped to the last sample, so positions past the end repeat it and
            // the blend then has no effect.
            var a = Math.Min((int)source, mono.Length - 1);
            var b = Math.Min(a + 1, mono.Length - 1);
            var blend = source - a;
            // The blend lies between two shorts, so the cast cannot leave short range.
            data[i] = (short)Math.Round(mono[a] + (mono[b] - mono[a]) * blend, MidpointRounding.AwayFromZero);
        }
        return data;
    }

    /// <summary>
    /// Turns a truncated stream into InvalidDataException, matching the other format errors.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("Unexpected end of WAV data.", exception);
        }
    }
}
