/*
 * Mixes machine voices held in eight fixed slots, and every read or change of the slots happens
 * under one lock. A one-shot takes the first free slot. A loop first looks for an active voice
 * under the same key and keeps it going, otherwise it takes a free slot. Stopping a loop marks it
 * for a fade instead of freeing the slot. When every slot is busy, the request is dropped and
 * counted. SoftLimit maps a summed integer sample back to 16 bits.
 */
using System;
using System.Linq;

namespace Dalvidex.Core.Audio;

/// <summary>Sums machine voices into the emulated audio stream's buffer.</summary>
/// <remarks>
///     Voices are kept in a fixed set of <see cref="VoiceLimit"/> slots; a trigger that finds
///     every slot sounding is dropped and counted in <see cref="VoicesDropped"/>. A loop that
///     is told to stop is given a fade over <c>LoopFadeFrames</c> frames instead of being cut,
///     and the sum is <see cref="SoftLimit"/>-ed only near clipping, so under the knee it stays
///     the exact integer sum.
/// </remarks>
public sealed partial class MachineSoundMixer
{
    /// <inheritdoc cref="MachineSoundMixer"/>
    public const int VoiceLimit = 8;

    /// <summary>
    /// StopLoop sets a fading voice's FadeRemaining to this.
    /// </summary>
    private const int LoopFadeFrames = 128;

    /// <summary>Everything under this is the exact integer sum, untouched.</summary>
    private const float SoftLimitKnee = 0.75f;

    /// <summary>
    /// Divides a 16-bit sum into the -1 to 1 range, so the knee sits at a sum of 24576.
    /// </summary>
    private const float FullScale = 32768f;
    private const int StackAllocSampleCap = 1024;
    /// <summary>
    /// Guards _voices and the counters changed alongside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Default structs have Active false, so all eight slots start free.
    /// </summary>
    private readonly Voice[] _voices = new Voice[VoiceLimit];
    /// <summary>
    /// volatile so a value set on one thread is seen on another without the lock; the setter
    /// clamps, so 1.5 becomes 1.
    /// </summary>
    private volatile float _volume = 0.5f;

    /// <summary>Scales the voices, 0 - 1, before they are added to the emulated audio.</summary>
    public float Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>Voices actually scheduled since this mixer was built, however briefly they then play.</summary>
    public long VoicesStarted { get; private set; }

    /// <summary>Emulation mixes in which at least one voice was sounding.</summary>
    public long BuffersMixed { get; private set; }

    /// <summary>Voices asked for while every slot was sounding, and so never heard.</summary>
    /// <remarks>
    ///     Canonical in the mixer, which is the only place a trigger meets capacity. The
    ///     director still schedules one one-shot per entry it sees, so this line alone
    ///     climbing is the tell that the ear heard less than the cabinet asked for. A loop
    ///     already sounding under its key is kept rather than scheduled again, and counts
    ///     nowhere.
    /// </remarks>
    public long VoicesDropped { get; private set; }

    /// <summary>Voices sounding at this instant.</summary>
    public int ActiveVoiceCount
    {
        get
        {
            lock (_gate)
            {
                var active = 0;
                foreach (var voice in _voices)
                {
                    if (voice.Active)
                    {
                        active++;
                    }
                }
                return active;
            }
        }
    }

    /// <summary>Plays <paramref name="pcm"/> once, from its start. Never blocks.</summary>
    public void PlayOneShot(short[]? pcm)
    {
        // Returns before the lock, so a missing recording counts as neither started nor dropped.
        if (pcm is not { Length: > 0 })
        {
            return;
        }
        lock (_gate)
        {
            var slot = FindFreeSlot();
            if (slot < 0)
            {
                VoicesDropped++;
                return;
            }
            // Writing a whole new struct replaces everything a finished voice left in the slot,
            // including its key and position.
            _voices[slot] = new Voice(pcm, key: null, looping: false);
            VoicesStarted++;
        }
    }

    /// <summary>Starts looping <paramref name="pcm"/> under <paramref name="key"/>, or keeps
    /// the voice already sounding for that key going: re-triggering a loop must not
    /// restart it at sample 0.</summary>
    public void StartLoop(object key, short[]? pcm)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (pcm is not { Length: > 0 })
        {
            return;
        }
        lock (_gate)
        {
            // Keys match by reference. A voice still fading under this key also matches: it loops
            // again with its fade cancelled and keeps its position, so a stop and restart within
            // the fade carries on instead of starting over.
            for (var i = 0; i < _voices.Length; i++)
            {
                ref var existing = ref _voices[i];
                if (existing.Active && existing.Key == key)
                {
                    existing.Looping = true;
                    existing.FadeRemaining = 0;
                    return;
                }
            }
            var slot = FindFreeSlot();
            if (slot < 0)
            {
                VoicesDropped++;
                return;
            }
            _voices[slot] = new Voice(pcm, key, looping: true);
            VoicesStarted++;
        }
    }

    /// <summary>Asks a looping voice to fade out. It stops sounding when the fade reaches
    /// zero, 128 frames later, and is cut dead on <see cref="StopAll"/> rather than
    /// faded: teardown has no audio to fade into.</summary>
    public void StopLoop(object key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            for (var i = 0; i < _voices.Length; i++)
            {
                ref var voice = ref _voices[i];
                // Only looping voices match, so a second StopLoop on a voice already fading does
                // not reset its fade; one-shots have a null key and never match.
                if (voice.Active && voice.Looping && voice.Key == key)
                {
                    voice.Looping = false;
                    voice.FadeRemaining = LoopFadeFrames;
                }
            }
        }
    }

    /// <summary>Silences everything, now. Teardown is the one place a pop is acceptable:
    /// there is nothing left for it to land on.</summary>
    public void StopAll()
    {
        lock (_gate)
        {
            // Every slot returns to the default, inactive voice, so nothing is left to fade.
            Array.Clear(_voices);
        }
    }

    /// <summary>Adds every sounding voice into <paramref name="frames"/>, the emulated
    /// stream's interleaved stereo samples, in place. Each mono voice sample is scaled by
    /// <see cref="Volume"/> (and by its fade) and goes to both channels, and each summed sample
    /// is <see cref="SoftLimit"/>-ed back to 16 bits. A one-shot ends at its last frame, a loop
    /// wraps to its start, and a fading loop falls silent when its fade runs out.</summary>
    public void Mix(Span<short> frames)
    {
        const int channels = PlutoAudioCodec.ChannelCount;
        var volume = _volume;
        // The voice sum of each frame is built in an int buffer on the stack, at most
        // StackAllocSampleCap frames at a time, so mixing never allocates.
        Span<int> sums = stackalloc int[StackAllocSampleCap];
        lock (_gate)
        {
            if (!Array.Exists(_voices, static voice => voice.Active))
            {
                return;
            }
            BuffersMixed++;
            var frameCount = frames.Length / channels;
            for (var first = 0; first < frameCount; first += StackAllocSampleCap)
            {
                var chunk = Math.Min(StackAllocSampleCap, frameCount - first);
                sums[..chunk].Clear();
                for (var i = 0; i < _voices.Length; i++)
                {
                    MixVoice(ref _voices[i], sums[..chunk], volume);
                }
                for (var frame = 0; frame < chunk; frame++)
                {
                    var start = (first + frame) * channels;
                    for (var channel = 0; channel < channels; channel++)
                    {
                        frames[start + channel] = SoftLimit(frames[start + channel] + sums[frame]);
                    }
                }
            }
        }
    }

    private static void MixVoice(ref Voice voice, Span<int> sums, float volume)
    {
        for (var frame = 0; frame < sums.Length && voice.Active; frame++)
        {
            var gain = volume;
            if (voice.FadeRemaining > 0)
            {
                // A linear ramp: the first faded frame plays at 128/128 and the last at 1/128.
                gain *= voice.FadeRemaining / (float)LoopFadeFrames;
                voice.FadeRemaining--;
                if (voice.FadeRemaining == 0)
                {
                    voice.Active = false;
                }
            }
            sums[frame] += (int)(voice.Pcm[voice.Position] * gain);
            if (++voice.Position < voice.Pcm.Length)
            {
                continue;
            }
            // Loops and fading loops carry on from the start; a one-shot has finished.
            voice.Position = 0;
            if (!voice.Looping && voice.FadeRemaining == 0)
            {
                voice.Active = false;
            }
        }
    }

    /// <summary>Passes a sum under <see cref="SoftLimitKnee"/> through unchanged and bends
    /// the part above it towards full scale instead of clipping it.</summary>
    private static short SoftLimit(int sum)
    {
        // Example: a sum of 30000 is 0.9155 of full scale, so over is 0.662 and the magnitude
        // becomes 0.75 + 0.25 × 0.398 = 0.8496, returned as 27839. A sum of 20000 stays 20000.
        var sample = sum / FullScale;
        var magnitude = MathF.Abs(sample);
        if (magnitude > SoftLimitKnee)
        {
            var over = (magnitude - SoftLimitKnee) / (1f - SoftLimitKnee);
            // over / (1 + over) stays below 1, so the result approaches full scale without
            // reaching it; a sum of 65536 gives 0.958, or 31402.
            magnitude = SoftLimitKnee + (1f - SoftLimitKnee) * (over / (1f + over));
            sample = MathF.CopySign(magnitude, sample);
        }
        // The cast to int truncates toward zero, and the clamp keeps the final cast to short in
        // range.
        return (short)Math.Clamp((int)(sample * FullScale), short.MinValue, short.MaxValue);
    }

    /// <summary>The first slot not sounding, or -1 when every one is.</summary>
    private int FindFreeSlot()
    {
        // Scans in slot order, so the lowest-numbered free slot is reused first.
        for (var i = 0; i < _voices.Length; i++)
        {
            if (!_voices[i].Active)
            {
                return i;
            }
        }
        return -1;
    }
}
