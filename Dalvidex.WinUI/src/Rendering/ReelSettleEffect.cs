/*
 * Gives a reel a small decaying wobble after it stops. Observe takes the reel's position on each
 * update and arms a bounce once motion is followed by two unchanged readings. Advance then plays
 * the bounce out as a damped sine and exposes it through OffsetFraction, capped at 0.08.
 */
namespace Dalvidex.WinUI.Rendering;

public sealed class ReelSettleEffect
{
    public const double MaximumOffsetFraction = 0.08;

    private bool _hasPosition;
    private bool _sawMotion;
    private bool _pendingBounce;
    private int _lastPosition;
    private int _stationaryObservations;

    private double _amplitude;
    private double _phase;

    public double OffsetFraction { get; private set; }

    public void Observe(int position, int period)
    {
        if (period <= 0)
        {
            Reset();
            return;
        }

        if (!_hasPosition)
        {
            _lastPosition = position;
            _hasPosition = true;
            return;
        }

        int delta = position - _lastPosition;

        // Takes the shortest way round the drum: with a period of 20, moving from 19 to 1 gives
        // -18, corrected to 2.
        if (delta > period / 2)
        {
            delta -= period;
        }
        else if (delta < -(period / 2))
        {
            delta += period;
        }

        _lastPosition = position;

        // Any movement cancels a bounce in progress, so none plays while the reel is still
        // turning.
        if (delta != 0)
        {
            _sawMotion = true;
            _stationaryObservations = 0;
            _pendingBounce = false;
            _amplitude = 0;
            OffsetFraction = 0;
            return;
        }

        // Two unchanged readings are required, so a single repeated sample does not count as a
        // stop.
        if (_sawMotion && ++_stationaryObservations >= 2)
        {
            _sawMotion = false;
            _stationaryObservations = 0;
            _pendingBounce = true;
        }
    }

    public bool Advance(double amount, double firmness, double elapsedSeconds)
    {
        // A zero amount or an invalid elapsed time drops any bounce, including one still pending.
        if (amount <= 0 || elapsedSeconds <= 0 || double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds))
        {
            ResetBounce();
            return false;
        }

        amount = Math.Clamp(amount, 0, 1);
        firmness = Math.Clamp(firmness, 0, 1);

        if (_pendingBounce)
        {
            _pendingBounce = false;
            _amplitude = MaximumOffsetFraction * amount;
            _phase = 0;
        }

        if (_amplitude <= 0)
        {
            OffsetFraction = 0;
            return false;
        }

        // Firmness 0 gives 9 Hz with a 0.15 s half-life; firmness 1 gives 18 Hz with 0.055 s, a
        // quicker, stiffer bounce.
        double frequency = 9 + 9 * firmness;
        double halfLife = 0.15 - 0.095 * firmness;

        _phase += 2 * Math.PI * frequency * elapsedSeconds;
        _amplitude *= Math.Pow(0.5, elapsedSeconds / halfLife);

        // Below this threshold the bounce ends, the offset returns to zero and Advance reports
        // false.
        if (_amplitude < 0.00005)
        {
            ResetBounce();
            return false;
        }

        OffsetFraction = Math.Clamp(
            _amplitude * Math.Sin(_phase),
            -MaximumOffsetFraction,
            MaximumOffsetFraction);

        return OffsetFraction != 0;
    }

    public void Reset()
    {
        _hasPosition = false;
        _sawMotion = false;
        _stationaryObservations = 0;
        ResetBounce();
    }

    private void ResetBounce()
    {
        _pendingBounce = false;
        _amplitude = 0;
        _phase = 0;
        OffsetFraction = 0;
    }
}
