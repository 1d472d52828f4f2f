/*
 * Eases a lamp's on/off state into a brightness between 0 and 1 once per frame, using real elapsed
 * time from the Stopwatch clock, and paints two brushes it owns from that brightness. Apply is the
 * single entry point. It measures the time since its last call and moves the stored brightness
 * exponentially towards the target, faster upward than downward. It then interpolates the lamp
 * colour and the legend colour by that same amount.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// Turns a lamp's digital state into the brightness the glass shows, easing
/// between the lit and dark states instead of snapping.
/// <para>
/// A lamp's state is 0 or 1, but it is painted once per display frame; snapping
/// between the two reads as a pop. Dying away a little slower than it builds is
/// the shape a lamp glows and dies with.
/// </para>
/// <para>
/// The fade is owned here rather than by the state because the state is an event
/// stream; the emulator has nothing to fade into.
/// </para>
/// </summary>
internal sealed class LampTint
{
    /// <summary>Time constants of the fade towards lit and towards dark. Short enough never to trail a tap.</summary>
    private const double AttackMs = 35;
    /// <summary>
    /// Worked example at 16 ms per frame: rising, each step closes 1 - e^(-16/35) ≈ 0.37 of the
    /// remaining gap; falling, only 1 - e^(-16/130) ≈ 0.12, so dimming takes several times as many
    /// frames.
    /// </summary>
    private const double DecayMs = 130;

    /// <summary>Caps a single step, so a stall (window off-screen, debugger) does not
    /// jump straight across a fade that was only partly done.</summary>
    private const double MaxFrameMs = 100;

    private readonly Color _onColour;
    private readonly Color _offColour;
    private readonly Color _onTextColour;
    private readonly Color _offTextColour;

    /// <summary>Displayed brightness: 0 dark, 1 lit, anywhere between midway.</summary>
    private double _smooth;

    /// <summary>Microseconds on <see cref="Stopwatch"/>'s clock at the last step; null before the first.</summary>
    private long? _lastUs;

    public LampTint(
        Color onColour, Color offColour, Color onTextColour, Color offTextColour)
    {
        _onColour = onColour;
        _offColour = offColour;
        _onTextColour = onTextColour;
        _offTextColour = offTextColour;

        // Both brushes start at the unlit colours, matching the zero brightness held before the
        // first Apply.
        Fill = new SolidColorBrush(offColour);
        LegendFill = new SolidColorBrush(offTextColour);
    }

    /// <summary>
    /// The lamp's own brush. Held for its whole life so that every spot of light
    /// standing for this lamp picks up a change at once, and so that the freeze
    /// frame, which has no animation to follow, simply reads the colour after it
    /// has settled.
    /// </summary>
    public SolidColorBrush Fill { get; }

    /// <summary>
    /// The lamp's legend brush, faded along with the lamp.
    /// </summary>
    public SolidColorBrush LegendFill { get; }

    /// <summary>
    /// Where the glass is brightness-wise: 1 lit, 0 unlit, midway during a fade.
    /// </summary>
    public double Brightness => _smooth;

    /// <summary>Advances the fade to the state for this frame. Call once per frame.</summary>
    public void Apply(bool lit)
    {
        double target = lit ? 1 : 0;

        // Already there and the fade is settled: the common case, so skip the
        // brush writes.
        if (_lastUs is not null && _smooth == target)
        {
            // The time is still refreshed here, so the next fade measures from this frame rather
            // than from when the lamp last changed.
            _lastUs = WallMicroseconds();
            return;
        }

        long now = WallMicroseconds();

        // No reference point on the first call: there is nothing to have faded
        // from, so arrive instead of sweeping up from black.
        if (_lastUs is not { } last)
        {
            _smooth = target;
        }
        else
        {
            // Clamped to 0..100 ms, so a zero or backwards interval gives a step of 0.
            double frameMs = Math.Clamp((now - last) / 1000.0, 0, MaxFrameMs);
            double tau = target > _smooth ? AttackMs : DecayMs;
            double step = frameMs <= 0 ? 0 : 1.0 - Math.Exp(-frameMs / tau);
            _smooth += (target - _smooth) * step;

            // An exponential approaches but never reaches its target, so within
            // half a step of an 8-bit channel counts as arrived. Exact in binary.
            if (Math.Abs(target - _smooth) < 0.5 / 256.0)
            {
                // Snapping matters for the early return above, which compares for exact equality
                // with the target.
                _smooth = target;
            }
        }

        _lastUs = now;

        // Lerp truncates each channel, so halfway between 0 and 255 gives 127, not 128.
        Fill.Color = Lerp(_offColour, _onColour, _smooth);
        LegendFill.Color = Lerp(_offTextColour, _onTextColour, _smooth);
    }

    /// <summary>Microseconds on <see cref="Stopwatch"/>'s clock, whatever its tick size is.</summary>
    private static long WallMicroseconds() =>
        (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));

    private static Color Lerp(Color from, Color to, double fraction)
    {
        // Clamping keeps every cast to byte within 0..255 whatever fraction is passed.
        double f = Math.Clamp(fraction, 0, 1);
        return Color.FromArgb(
            (byte)(from.A + (to.A - from.A) * f),
            (byte)(from.R + (to.R - from.R) * f),
            (byte)(from.G + (to.G - from.G) * f),
            (byte)(from.B + (to.B - from.B) * f));
    }
}
