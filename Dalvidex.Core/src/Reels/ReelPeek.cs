/*
 * Tracks a temporary, user-driven offset of the reels in symbol steps, kept apart from the reel
 * position itself. Begin, DragBy and End bracket a gesture. The caller then runs Decay once per
 * frame to shrink the offset toward zero, and Observe with the firmware position so real reel
 * motion cancels the peek. The offset and the held, spinning and last-position fields are the only
 * state, and Displaced tells the caller whether to keep drawing the shifted view.
 */
namespace Dalvidex.Core.Reels;

/// <summary>
/// How far the reels are currently peeked, in symbol steps (positive
/// reveals the next symbols, negative the previous).
///
/// <para>A drag gesture moves the offset while held; on release the offset
/// decays back to rest. An observed spin drops the offset and blocks new
/// holds.</para>
///
/// <para>Pure arithmetic — callers feed it the reel position; it owns
/// nothing but the offset.</para>
/// </summary>
public sealed class ReelPeek
{
    /// <summary>Fraction of the offset kept on each decay frame.</summary>
    private const double DecayPerFrame = 0.75;

    /// <summary>Below this many steps the offset is held at rest — settled.</summary>
    private const double RestSteps = 0.02;

    /// <summary>Detent travel per observed frame beyond which the reel counts
    /// as spinning and any offset is dropped.</summary>
    private const double SpinningSteps = 0.5;

    private double _steps;
    private bool _held;
    private bool _spinning;
    /// <summary>
    /// -1 means no position has been seen yet; Observe compares positions only once a non-negative
    /// baseline exists.
    /// </summary>
    private int _lastPosition = -1;

    /// <summary>The current offset: positive peeks at the next symbols.</summary>
    public double Steps => _steps;

    /// <summary>True while a gesture holds (or the offset still settles).</summary>
    public bool Displaced => _held || _steps != 0;

    /// <summary>
    /// Begins a hold. False while a spin is underway.
    /// </summary>
    public bool Begin() => !_spinning && (_held = true);

    /// <summary>Ends a hold; the offset settles by the decay steps.</summary>
    public void End() => _held = false;

    /// <summary>
    /// Moves the offset by a drag: pixels over a cell of
    /// <paramref name="cellHeight"/> convert to
    /// <paramref name="stepsPerSymbol"/> detents, offset kept within
    /// <paramref name="period"/> to either side. Ignored unless a hold is
    /// underway.
    /// </summary>
    public void DragBy(double deltaPixels, double cellHeight, int stepsPerSymbol, int period)
    {
        // A zero or negative cell height would divide by zero or reverse the drag, so the drag is
        // dropped instead.
        if (!_held || cellHeight <= 0)
        {
            return;
        }
        // Example: 30 pixels over a 60-pixel cell with 4 steps per symbol adds 2 steps, and the
        // clamp keeps the offset within one full period either way.
        _steps = Math.Clamp(_steps + deltaPixels * stepsPerSymbol / cellHeight, -period, period);
    }

    /// <summary>
    /// Notes one observed position: a jump drops the offset and marks a
    /// spin. The first observation only seeds the baseline.
    /// </summary>
    public void Observe(int position, int period)
    {
        // Travel is unwrapped the short way round the cycle: with period 96, moving from 95 to 1
        // gives -94, which becomes +2. Because travel is whole steps, any change of position
        // counts as a spin, and an unchanged position clears the flag so holds are allowed again.
        if (_lastPosition >= 0 && period > 0)
        {
            var travel = position - _lastPosition;
            if (travel > period / 2)
            {
                travel -= period;
            }
            else if (travel < -period / 2)
            {
                travel += period;
            }
            _spinning = Math.Abs(travel) > SpinningSteps;
            if (_spinning)
            {
                _steps = 0;
                _held = false;
            }
        }
        // The baseline is updated even when period is not positive, so the next valid call
        // compares against the latest position.
        _lastPosition = position;
    }

    /// <summary>
    /// Sheds a frame's share of the offset once released. True while the
    /// offset still moves the display.
    /// </summary>
    public bool Decay()
    {
        if (_held || _steps == 0)
        {
            return false;
        }
        // Example: an offset of 1.0 goes to 0.75, then 0.5625, and so on, and snaps to zero after
        // about 14 frames. The snapping frame still returns true, so the caller redraws the rest
        // position.
        _steps *= DecayPerFrame;
        if (Math.Abs(_steps) < RestSteps)
        {
            _steps = 0;
        }
        return true;
    }
}
