/*
 * Holds one mixer slot's state; a slot is free exactly when Active is false, which is also the
 * struct's default.
 */
namespace Dalvidex.Core.Audio;

/// <summary>One voice of a <see cref="MachineSoundMixer"/>.</summary>
/// <remarks>
///     A struct held in the mixer's array rather than in a list, so a loop that fades
///     out in place costs nothing and nothing allocates while the mixer is running.
/// </remarks>
public partial class MachineSoundMixer
{
    private struct Voice
    {
        public short[] Pcm;
        public object? Key;
    
        /// <summary>Frames of PCM already mixed. Kept across refills so a loop's
    /// phase is continuous across them.</summary>
        public int Position;
    
        /// <summary>
        /// Frames of fade still to run, zero when not fading; StopLoop sets it and StartLoop clears
        /// it.
        /// </summary>
        public int FadeRemaining;
        public bool Looping;
        public bool Active;
    
        public Voice(short[] pcm, object? key, bool looping)
        {
            Position = 0;
            FadeRemaining = 0;
            Pcm = pcm;
            Key = key;
            Looping = looping;
            Active = true;
        }
    }
}
