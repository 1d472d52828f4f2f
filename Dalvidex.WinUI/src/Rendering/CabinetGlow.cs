/*
 * Builds a glow around a button rectangle as concentric, stroke-only rounded rectangles inside one
 * host canvas. Attach checks its inputs, fills the host through Populate, adds it to the layer and
 * wraps it. Afterwards SetBrightness only changes the host's opacity and Offset only repositions
 * the host, so the rings are built once and never rebuilt.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// One soft glow ring behind a lit cabinet button: stacked, stroke-only rounded-rect bands
/// whose opacity falls off gaussian-style with distance from the button. Lighting a button is
/// a single opacity change.
/// </summary>
internal sealed class CabinetGlow
{
    // Band count, the width falloff spans, and how tight the stacked bands read.
    private const int BandCount = 16;
    private const double SpreadFactor = 2.2;
    private const double ThicknessFactor = 2.4;
    private const double PeakAlphaFraction = 0.72;
    private const double FalloffSharpness = 2.3;

    // Radius and opacity <= 0 mean "no glow" and are accepted without error.
    public const double DefaultRadius = 14;
    public const double DefaultOpacity = 0.3;
    private readonly Canvas _host;

    private CabinetGlow(Canvas host) => _host = host;

    /// <summary>
    /// Attaches a glow ring behind the rect <paramref name="x"/>,<paramref name="y"/>,
    /// <paramref name="width"/>,<paramref name="height"/>, <paramref name="cornerRadius"/>
    /// being the button's own corner radius so the bands ring the button's shape as it is
    /// drawn. Returns null when the radius, opacity or size leave nothing to build.
    /// </summary>
    public static CabinetGlow? Attach(Microsoft.UI.Xaml.Controls.Canvas layer,
                                      double x, double y, double width, double height,
                                      Windows.UI.Color colour, double radius,
                                      double opacity, double cornerRadius)
    {
        // Here, while it is all still local, so a failed build leaves the layer without a
        // half-populated host.
        if (radius <= 0 || opacity <= 0 || width <= 0 || height <= 0)
        {
            return null;
        }

        // The host starts at opacity 0, so a newly attached glow stays unlit until SetBrightness
        // is called. It ignores hit testing, so pointer input reaches the button.
        var host = new Canvas { IsHitTestVisible = false, Opacity = 0 };
        Populate(host, x, y, width, height, colour, radius, opacity, cornerRadius);

        layer.Children.Add(host);
        return new CabinetGlow(host);
    }

    /// <summary>
    /// Sets how visible the glow is, 0 for out, 1 for fully lit.
    /// </summary>
    public void SetBrightness(double brightness) =>
        _host.Opacity = Math.Clamp(brightness, 0, 1);

    /// <summary>
    /// Moves the glow by the given offset, in dp. One positioned host moves every stacked
    /// ring at once.
    /// </summary>
    public void Offset(double dx, double dy)
    {
        // This sets the host's absolute position rather than adding to it, so repeated calls with
        // the same offset don't drift. Offset 0,0 leaves the rings where Populate put them, around
        // the button.
        Canvas.SetLeft(_host, dx);
        Canvas.SetTop(_host, dy);
    }

    private static void Populate(Canvas host,
                                 double x, double y, double width, double height,
                                 Windows.UI.Color colour, double radius,
                                 double opacity, double cornerRadius)
    {
        // Take the default radius 14, opacity 0.3 and an opaque colour. Spread is then 30.8, step
        // 1.925, thickness 4.62 and peakAlpha 55. Spread is floored at 1 so that tiny radii still
        // give a nonzero step.
        double spread = Math.Max(1, radius * SpreadFactor), step = spread / BandCount;
        double thickness = step * ThicknessFactor;
        byte peakAlpha = (byte)(colour.A * opacity * PeakAlphaFraction);
        double cx = x + width / 2, cy = y + height / 2;

        for (int i = 0; i < BandCount; i++)
        {
            // Each band sits half a thickness plus i steps out from the button edge. In the
            // example, band 0 is 2.31 dp out, giving z about 0.075 and alpha 53.
            double spread_i = thickness / 2 + i * step;
            double z = spread_i / spread;
            double strength = Math.Exp(-(z * FalloffSharpness) * (z * FalloffSharpness));
            byte alpha = (byte)(peakAlpha * strength);
            // Outer bands truncate to zero alpha and are skipped rather than added as invisible
            // elements; in the example, band 15 computes 0.24, which truncates to 0.
            if (alpha == 0)
            {
                continue;
            }

            // Growing both the size and the corner radius by the same spread keeps each ring
            // concentric with the button's rounded outline.
            double w = width + 2 * spread_i, hgt = height + 2 * spread_i;
            var ring = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = w,
                Height = hgt,
                RadiusX = cornerRadius + spread_i,
                RadiusY = cornerRadius + spread_i,
                Stroke = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(alpha, colour.R, colour.G, colour.B)),
                StrokeThickness = thickness,
                Fill = null,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(ring, cx - w / 2);
            Canvas.SetTop(ring, cy - hgt / 2);
            host.Children.Add(ring);
        }
    }
}
