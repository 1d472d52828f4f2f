namespace Dalvidex.Core.Soak;

/// <summary>
/// The extreme values of the two drift values, folded the same way the
/// reconciliation panel's own clear behaves.
/// </summary>
///
/// <remarks>
/// Pure fold, no I/O. After a full clear the watermarks restart from zero, and folding
/// waits until the machine reports that it has cleared too.
/// </remarks>
public sealed class DriftWatermarks
{
    private bool _awaitingClear;

    /// <summary>The highest life drift observed since the last clear or the start.</summary>
    public long? MaxLife { get; set; }

    /// <summary>The lowest life drift observed since the last clear or the start.</summary>
    public long? MinLife { get; set; }

    /// <summary>The highest session drift observed since the last clear or the start.</summary>
    public long? MaxSession { get; set; }

    /// <summary>The lowest session drift observed since the last clear or the start.</summary>
    public long? MinSession { get; set; }

    /// <summary>
    /// Folds one observation in. The maxima never fall below zero and the minima never
    /// rise above it.
    ///
    /// After <see cref="ClearAll"/>, observations are ignored until one arrives with
    /// <paramref name="machineCleared"/> set; that one and every later one are folded.
    /// </summary>
    public void Fold(long? driftLife, long? driftSession, bool machineCleared)
    {
        if (_awaitingClear)
        {
            if (!machineCleared)
            {
                return;
            }

            _awaitingClear = false;
        }

        if (driftLife is { } life)
        {
            MaxLife = Math.Max(Math.Max(MaxLife ?? 0, life), 0);
            MinLife = Math.Min(Math.Min(MinLife ?? 0, life), 0);
        }

        if (driftSession is { } session)
        {
            MaxSession = Math.Max(Math.Max(MaxSession ?? 0, session), 0);
            MinSession = Math.Min(Math.Min(MinSession ?? 0, session), 0);
        }
    }

    /// <summary>The panel's clear: every watermark back to the start.</summary>
    public void ClearAll()
    {
        MaxLife = 0;
        MinLife = 0;
        MaxSession = 0;
        MinSession = 0;
        _awaitingClear = true;
    }

    /// <summary>The machine's clear of the session history alone: the life extremes stand.</summary>
    /// <remarks>
    /// Only the field reset — unlike <see cref="ClearAll"/>, this does not pause the fold.
    /// </remarks>
    public void ClearSession()
    {
        MaxSession = null;
        MinSession = null;
    }
}
