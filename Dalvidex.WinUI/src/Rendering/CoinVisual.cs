/*
 * Draws a non-interactive coin as a square canvas holding three concentric discs and a pound-sign
 * legend. The constructor adds the children in paint order, building each with the Disc or Legend
 * helper. Each helper positions its element by inset from the canvas origin, so every element
 * shares the canvas centre.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// The cabinet's coin, in dp: an edge-coloured disc, the face disc inside it, a thin inner
/// rim and a bold £ in the legend colour laid in its middle. Not hit-testable, so input
/// falls through to what lies beneath.
///
/// One canvas covers the whole disc: its Children are laid out centred on the same origin,
/// so Width/Height is the outer size.
/// </summary>
internal sealed class CoinVisual : Canvas
{
    // Sizes of the face disc and the inner rim as fractions of the diameter.
    private const double FaceFraction = 0.82;
    private const double RimFraction = 0.66;

    public CoinVisual(double diameter, Brush face, Brush edge, Brush legend)
    {
        // Children paint in the order added. The full edge disc goes first, then the smaller face
        // over it so that only a band of edge colour shows, then the rim and the legend on top.
        Width = diameter;
        Height = diameter;
        IsHitTestVisible = false;

        // The full-size disc in the edge colour, which shows as the coin's outer ring.
        Children.Add(Disc(diameter, 1, edge, null));

        // The coin's face.
        Children.Add(Disc(diameter, FaceFraction, face, null));

        // A thin rim stroked in the edge colour inside the face.
        Children.Add(Disc(diameter, RimFraction, null, edge));

        Children.Add(Legend(diameter, legend));
    }

    /// <summary>
    /// Assigns the system hand cursor as this element's protected cursor.
    /// </summary>
    public void ShowHandCursor() => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);

    /// <summary>
    /// One disc of the coin at the given fraction of the canvas, centred on it so every
    /// element shares one centre.
    /// </summary>
    private static Ellipse Disc(double diameter, double fraction, Brush fill, Brush stroke)
    {
        // The inset centres the disc. For a 40 dp coin the face is 32.8 dp at a 3.6 dp inset,
        // leaving a 3.6 dp edge band. The rim is 26.4 dp at a 6.8 dp inset with a 1.2 dp stroke;
        // the stroke floors at 0.75 dp for diameters under 25 dp.
        double side = diameter * fraction, inset = (diameter - side) / 2;
        var disc = new Ellipse
        {
            Width = side,
            Height = side,
            Fill = fill,
            Stroke = stroke,
            // A stroked rim is drawn at reduced opacity; filled discs are fully opaque.
            StrokeThickness = stroke == null ? 0 : Math.Max(0.75, diameter * 0.03),
            Opacity = stroke == null ? 1d : 0.55d,
        };
        Canvas.SetLeft(disc, inset);
        Canvas.SetTop(disc, inset);
        return disc;
    }

    /// <summary>
    /// The £ itself, a canvas-sized TextBlock pinned at the canvas origin so its box covers
    /// the whole coin. LineHeight at the diameter with BlockLineHeight makes the single line
    /// as tall as the box.
    /// </summary>
    private static TextBlock Legend(double diameter, Brush brush)
    {
        // The font size is 44% of the diameter, floored at 6. That gives 17.6 for a 40 dp coin and
        // 6 for any coin under about 13.6 dp.
        var legend = new TextBlock
        {
            Text = "£",
            FontSize = Math.Max(6, diameter * 0.44),
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = brush,
            Width = diameter,
            Height = diameter,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = diameter,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        Canvas.SetLeft(legend, 0);
        Canvas.SetTop(legend, 0);
        return legend;
    }
}
