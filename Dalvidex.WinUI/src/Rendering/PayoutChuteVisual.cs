/*
 * Shows paid-out coins piling up in a tray and lets a tap clear them. OnSnapshot turns the
 * emulator's running coin count into coins dropped into a CoinPile. OnRenderFrame steps the pile
 * by real elapsed time, and when anything moved, Draw pairs one CoinVisual with each pile body by
 * index. ClearHeap and a tap on a settled coin both empty the pile and remove every graphic
 * together, keeping the two lists the same length. The first call of OnSnapshot and of
 * OnRenderFrame each only records a baseline.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Editing.Payout;
using Dalvidex.Layout;
using Windows.Foundation;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// The coin heap a chute's coins build in the cup under it, and the tap that scoops
/// the whole heap back out. The emulator says a coin left the bowl, the pile says
/// where that coin came to rest, and this puts the two together on a screen.
/// </summary>
internal sealed class PayoutChuteVisual : Canvas
{
    private readonly PayoutChuteElement _element;

    /// <summary>
    /// Where every coin's centre is meant to be, and so what its graphic follows.
    /// </summary>
    private readonly CoinPile _pile;
    private readonly Brush _face;
    private readonly Brush _edge;
    private readonly Brush _legend;

    /// <summary>The last moment the clock reached, for turning real time into step time.</summary>
    private long _lastFrameTimestamp;

    /// <summary>Whether a settled coin is taking taps, to turn off while the heap is moving.</summary>
    private bool _clickable;

    /// <summary>
    /// One graphic per body, index for index.
    /// </summary>
    private readonly List<CoinVisual> _visuals = [];

    /// <summary>The pulse count last read, so each advance drops exactly the new coins and no others.</summary>
    private long _previousDispensed = -1;

    public PayoutChuteVisual(PayoutChuteElement element)
    {
        _element = element;
        _face = LayoutBrushes.Resolve(element.CoinColour, "CoinFaceBrush");
        _edge = LayoutBrushes.Resolve(element.EdgeColour, "CoinEdgeBrush");
        _legend = LayoutBrushes.FromResource("CoinLegendBrush");

        // Width and height are floored at 1 so the pile never gets an empty box.
        _pile = new CoinPile(
            Math.Max(1, element.Width),
            Math.Max(1, element.Height),
            element.CoinDiameter,
            SeedFor(element.Id));

        // No fill of its own: the cup artwork shows through.
        Background = null;
        IsHitTestVisible = true;
        AutomationProperties.SetName(this, element.Name ?? "Payout tray");

        if (element.ShowTray)
        {
            Children.Add(BuildTray(element));
        }

        // Tracks the element's size, so the clip and the floor the coins rest on
        // follow the same box.
        SizeChanged += (_, _) => Refit();

        // Called once here while ActualWidth and ActualHeight are still 0 before layout, so Refit
        // uses the authored size until SizeChanged brings the real one.
        Refit();
    }

    public int Board => _element.Board;

    /// <summary>
    /// Reads the emulator's pulse counter and drops the coins between that and the last
    /// time it was read. This is the only place a coin appears in the live run: the
    /// counter is what the machine really paid out, so the heap can never count a coin
    /// the emulation did not hand over.
    /// <para>
    /// A counter that goes backwards means the count was reset, and every coin in the
    /// cup is from before: they are cleared, and the count carries on from wherever
    /// the new one is.
    /// </para>
    /// </summary>
    public void OnSnapshot(long coinsDispensed)
    {
        // The -1 start value means no reading yet; the first reading is only a baseline, so coins
        // counted before this view existed are not dropped.
        if (_previousDispensed < 0)
        {
            _previousDispensed = coinsDispensed;
            return;
        }

        // For example, a count falling from 50 to 2 clears the cup and takes 2 as the new baseline
        // without dropping any coins.
        if (coinsDispensed < _previousDispensed)
        {
            _previousDispensed = coinsDispensed;
            ClearHeap();
            return;
        }

        long dispensed = coinsDispensed - _previousDispensed;
        _previousDispensed = coinsDispensed;

        if (dispensed > 0)
        {
            // A count going from 10 to 13 drops 3 coins; a difference too large for an int is
            // capped at int.MaxValue.
            _pile.Drop((int)Math.Min(dispensed, int.MaxValue));
        }
    }

    /// <summary>
    /// One display frame's worth of the heap moving, whether or not anything new
    /// was paid out: coins that have not settled still have somewhere to fall to.
    /// </summary>
    public void OnRenderFrame()
    {
        long now = Stopwatch.GetTimestamp();
        long previous = _lastFrameTimestamp;
        _lastFrameTimestamp = now;

        // The first frame only stores its timestamp, since there is no earlier one to measure
        // from.
        if (previous == 0)
        {
            return;
        }

        // With a frequency of 10,000,000 ticks a second, 166,667 ticks gives about 0.0167 seconds.
        double elapsedSeconds = (now - previous) / (double)Stopwatch.Frequency;

        // A frame that changed nothing leaves the picture it had.
        if (_pile.Advance(elapsedSeconds) > 0)
        {
            Draw();
        }
    }

    /// <summary>
    /// Drops coins drawn from nothing, for reviewing the heap when the cabinet is not
    /// paying out.
    /// <para>
    /// It goes through the same fall as a real pay-out, and leaves the running count's
    /// own reading where it is, so the count is never thrown off by coins that were
    /// never counted.
    /// </para>
    /// </summary>
    public void PreviewDrop(int coins)
    {
        if (coins > 0)
        {
            _pile.Drop(coins);
        }
    }

    public void ClearHeap()
    {
        _pile.Reset();
        RemoveCoinVisuals();
    }

    private void Refit()
    {
        double width = ActualWidth > 0 ? ActualWidth : Math.Max(1, _element.Width);
        double height = ActualHeight > 0 ? ActualHeight : Math.Max(1, _element.Height);

        // The clip keeps the coins inside the authored box: the heap is laid out for
        // that floor and those walls.
        Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) };
        _pile.Resize(width, height, _element.CoinDiameter);
    }

    /// <summary>
    /// Brings the graphics up to the bodies, creating the ones a new coin added and
    /// then moving each graphic to its body's centre.
    /// </summary>
    private void Draw()
    {
        IReadOnlyList<CoinBody> coins = _pile.Coins;

        // Graphics are only ever added here and only removed all at once by RemoveCoinVisuals,
        // which keeps graphic i matched to pile body i.
        while (_visuals.Count < coins.Count)
        {
            var visual = new CoinVisual(_pile.CoinDiameter, _face, _edge, _legend);
            visual.IsHitTestVisible = _clickable;
            visual.Tapped += OnCoinTapped;
            visual.ShowHandCursor();
            ToolTipService.SetToolTip(visual, "Click to take the coins from the tray");
            _visuals.Add(visual);
            Children.Add(visual);
        }

        for (int i = 0; i < coins.Count; i++)
        {
            CoinBody coin = coins[i];
            CoinVisual visual = _visuals[i];

            // Centred on the body.
            Canvas.SetLeft(visual, coin.X - visual.Width / 2);
            // The graphic's corner is offset by half its size, so a coin at (50, 80) with a
            // 20-unit graphic sits at (40, 70).
            Canvas.SetTop(visual, coin.Y - visual.Height / 2);

            // Depth follows height, or coins would stack in the order they fell.
            Canvas.SetZIndex(visual, (int)coin.Y);
        }

        // Checked on every redraw, so taps switch off while coins move and back on once the pile
        // reports it has settled.
        SetClickable(_pile.IsSettled);
    }

    /// <summary>Takes taps only once the heap has settled, so there is nothing left moving to hit.</summary>
    private void SetClickable(bool on)
    {
        // Only a change of state walks the graphics.
        if (on == _clickable)
        {
            return;
        }

        _clickable = on;
        foreach (CoinVisual visual in _visuals)
        {
            visual.IsHitTestVisible = on;
        }
    }

    private void OnCoinTapped(object sender, TappedRoutedEventArgs args)
    {
        // When the pile refuses to clear, the tap is left unhandled and bubbles on to parent
        // elements.
        if (!_pile.TryClear())
        {
            return;
        }

        RemoveCoinVisuals();
        // Marking it handled stops the tap from bubbling further up the tree.
        args.Handled = true;
    }

    private void RemoveCoinVisuals()
    {
        foreach (CoinVisual visual in _visuals)
        {
            visual.Tapped -= OnCoinTapped;
            Children.Remove(visual);
        }

        _visuals.Clear();
        // Reset to false so the next settled Draw sees a change and turns taps on for the new
        // graphics.
        _clickable = false;
    }

    /// <summary>
    /// The cup's own floor and walls, for a layout that draws no cup graphic at all.
    /// </summary>
    private static Border BuildTray(PayoutChuteElement element)
    {
        // Floor height is 28% of the element height, kept between 12 and 40: a height of 100 gives
        // 28, 20 gives 12, and 200 gives 40.
        double floorHeight = Math.Clamp(element.Height * 0.28, 12, 40);

        var band = new Border
        {
            Width = Math.Max(1, element.Width),
            Height = floorHeight,
            Background = LayoutBrushes.Resolve(element.TrayColour, "PayoutTrayBrush"),
            BorderBrush = LayoutBrushes.FromResource("CabinetBorderBrush"),
            BorderThickness = new Thickness(2, 0, 2, 2),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            IsHitTestVisible = false,
        };

        Canvas.SetLeft(band, 0);
        // Sits the band on the bottom edge; when the box is shorter than the floor, the band
        // starts at the top rather than above it.
        Canvas.SetTop(band, Math.Max(0, element.Height - floorHeight));

        // Below every coin, which is what a floor is for.
        Canvas.SetZIndex(band, -10000);
        return band;
    }

    /// <summary>
    /// A seed that follows the element's identifier, so the same layout settles the
    /// same way on every run of it.
    /// </summary>
    /// <remarks>
    /// String.GetHashCode is seeded randomly per process, so it cannot serve here;
    /// determinism across runs is the only requirement.
    /// </remarks>
    private static int SeedFor(string id)
    {
        int hash = 17;
        foreach (char ch in id)
        {
            unchecked
            {
                // Wraps on overflow instead of throwing; "ab" gives 17*31+97 = 624, then 624*31+98
                // = 19442.
                hash = hash * 31 + ch;
            }
        }

        // A zero result is turned into 1, so the seed handed on is never zero.
        return hash == 0 ? 1 : hash;
    }
}
