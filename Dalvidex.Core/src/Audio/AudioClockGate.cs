/*
 * Turns a stream of measured clock ratios into an on/off Outrunning flag with hysteresis. Update
 * sets the flag only after two consecutive ratios at or above 1.2 and clears it only on a ratio at
 * or below 1.1. A ratio in between leaves the flag unchanged, and Reset clears both the flag and
 * the streak.
 */
namespace Dalvidex.Core.Audio;

/// <summary>
/// A two-state hysteresis gate over the hardware-clock ratio measured between
/// consecutive OGG submissions.
///
/// A ratio of 1.0 means those submissions arrive one queue-period apart, which is
/// what real-time output produces. A persistent ratio above the ceiling means
/// they arrive faster than <c>AudioBufferQueue.ConsumeOne</c> can drain them,
/// the queue then sits at its 60 s cap, and pre-roll sweep rebuilds dump the
/// excess with a growing back-off. The demuxer is the cause, not the symptom;
/// this gate is the reliever that keeps the ceiling bound rather than growing it
/// without limit.
///
/// A required streak of ceiling samples keeps a sweep's single burst from
/// engaging the gate, and the lower <see cref="Floor"/> keeps close alignment
/// from releasing it while output is still racing.
/// </summary>
public sealed class AudioClockGate
{
    /// <summary>The ratio at or above which sustained sampling is a runaway.
    /// Real sampling is 1.0, alignment-corrected 1.0002; clocks vary a few
    /// percent under load, so only a clear runaway, never noise, crosses it.</summary>
    public const double Ceiling = 1.2;

    /// <summary>The ratio at or below which the gate releases.</summary>
    public const double Floor = 1.1;

    /// <summary>Consecutive ceiling samples required before engaging, so one
    /// pre-roll jitter cannot thin a stream.</summary>
    public const int ConsecutiveCeilingSamples = 2;

    /// <summary>
    /// Counts consecutive ceiling samples. Any ratio below the ceiling resets it, so the sequence
    /// 1.3, 1.15, 1.3 never engages the gate while 1.3, 1.3 does.
    /// </summary>
    private int _ceilingStreak;

    /// <summary>True while sustained sampling means the demuxer is outrunning
    /// playback and continuous audio should be thinned to realtime.</summary>
    public bool Outrunning { get; private set; }

    /// <summary>Feeds one measured clock ratio into the gate.</summary>
    public void Update(double clockRatio)
    {
        if (clockRatio >= Ceiling)
        {
            // The streak keeps counting while the gate is engaged, so only a ratio at or below
            // Floor clears Outrunning. After 1.3, 1.3, a following 1.15 keeps it set and a 1.05
            // clears it.
            if (++_ceilingStreak >= ConsecutiveCeilingSamples)
            {
                Outrunning = true;
            }
        }
        else
        {
            _ceilingStreak = 0;

            // The dead band between the two thresholds holds the current state:
            // release only on evidence the producer is no longer ahead.
            if (clockRatio <= Floor)
            {
                Outrunning = false;
            }
        }
    }

    public void Reset()
    {
        _ceilingStreak = 0;
        Outrunning = false;
    }
}
