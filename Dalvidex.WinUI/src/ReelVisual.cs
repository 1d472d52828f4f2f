/*
 * Sizes and scrolls the on-screen strip for one reel. The constructor checks that the cell and
 * image counts match what ReelWindowFit requires for the number of visible symbols, and it keeps
 * every element it will later resize. Resize turns the granted space into one whole-pixel cell
 * height and sizes every element from it. Scroll position is kept in symbol heights as three
 * summed parts, and each setter recomputes the pixel translation using the current CellHeight.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Layout;
using Windows.Foundation;

namespace Dalvidex.WinUI;

/// <summary>
/// The rendered form of a reel: a clipped strip of symbol cells, a payline and
/// optional per-row backlights, all sized from one cell height.
/// </summary>
public sealed class ReelVisual
{
    /// <summary>
    /// Width ÷ height of every symbol cell.
    /// </summary>
    private const double SymbolAspect = 1.4285714285714286;
    /// <summary>
    /// The frame's border thickness (1 each side).
    /// </summary>
    private const double FrameBorder = 2.0;

    private readonly Border _frame;
    private readonly Grid _clipHost;
    private readonly RectangleGeometry _clip;
    private readonly Border[] _cells;
    private readonly Border _payline;
    private readonly Border[] _rowBacklights;
    private readonly double _symbolsInView;
    /// <summary>
    /// Fixed at construction and subtracted from the summed scroll position on every transform
    /// update.
    /// </summary>
    private readonly double _parkedStripOffset;
    /// <summary>
    /// These three values are independent and measured in symbol heights, set by Scroll,
    /// SetSettleOffset and SymbolOffset. ApplyScrollTransform adds them, so setting one leaves the
    /// others in force.
    /// </summary>
    private double _scrollFraction;
    private double _settleOffsetFraction;
    private double _symbolOffset;

    public ReelVisual(
        Grid viewportHost,
        Border frame,
        Grid clipHost,
        RectangleGeometry clip,
        StackPanel strip,
        TranslateTransform translate,
        Border[] cells,
        Image[] images,
        Border payline,
        double symbolsInView = 3.0,
        Border[]? rowBacklights = null)
    {
        // The arrays are checked first because their lengths are read next; the other arguments
        // are checked as they are stored.
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(images);
        var expected = ReelWindowFit.CellCount(symbolsInView);
        if (cells.Length != expected || images.Length != expected)
        {
            throw new ArgumentException(
                $"A reel visual showing {symbolsInView} symbols needs exactly {expected} " +
                "cells and images.", nameof(cells));
        }

        // Null is allowed and becomes three empty slots. A non-null array must have exactly three
        // slots, because Resize places slot i at (i − 1) cell heights.
        if (rowBacklights is { Length: not 3 })
        {
            throw new ArgumentException(
                "Row backlights come as three slots: above, on and below the win line.",
                nameof(rowBacklights));
        }

        _symbolsInView = symbolsInView;
        _parkedStripOffset = ReelWindowFit.ParkedStripOffset(symbolsInView);
        _rowBacklights = rowBacklights ?? new Border[3];
        ViewportHost = viewportHost ?? throw new ArgumentNullException(nameof(viewportHost));
        _frame = frame ?? throw new ArgumentNullException(nameof(frame));
        _clipHost = clipHost ?? throw new ArgumentNullException(nameof(clipHost));
        _clip = clip ?? throw new ArgumentNullException(nameof(clip));
        Strip = strip ?? throw new ArgumentNullException(nameof(strip));
        Translate = translate ?? throw new ArgumentNullException(nameof(translate));
        _cells = cells;
        Images = images;
        _payline = payline ?? throw new ArgumentNullException(nameof(payline));
        RenderedSymbols = new string[expected];
    }

    /// <summary>
    /// Where the payline cell sits among the window's cells.
    /// </summary>
    public int PaylineCellIndex => ReelWindowFit.PaylineCellIndex(_symbolsInView);

    public Grid ViewportHost { get; }

    public StackPanel Strip { get; }
    public TranslateTransform Translate { get; }
    public Image[] Images { get; }
    /// <summary>What each cell currently shows.</summary>
    public string[] RenderedSymbols { get; }

    /// <summary>The cell height in pixels, or 0 before the first resize.</summary>
    public double CellHeight { get; private set; }

    /// <summary>
    /// Scroll positions are expressed in symbol heights so that strip length and
    /// frame size stay independent until layout.
    /// </summary>
    public double SymbolOffset
    {
        get => _symbolOffset;
        set
        {
            _symbolOffset = value;
            ApplyScrollTransform();
        }
    }

    /// <summary>
    /// Re-sizes every element to the <b>largest integer-pixel</b> symbol that
    /// fits in a layout pass that granted <paramref name="availableWidth"/> ×
    /// <paramref name="availableHeight"/>, and returns whether the cell size
    /// actually changed.
    /// </summary>
    /// <remarks>
    /// Cell size = min((height − border) ÷ symbols in view, (width − border) ÷
    /// symbol aspect), floored to a whole pixel; the frame, clip, cells and
    /// images all derive from this one number.
    /// </remarks>
    public bool Resize(double availableWidth, double availableHeight)
    {
        // An infinite or non-positive size leaves everything unchanged and reports no change.
        if (!double.IsFinite(availableWidth) || !double.IsFinite(availableHeight) ||
            availableWidth <= 0 || availableHeight <= 0)
        {
            return false;
        }

        // Example with 3 symbols in view and 300 × 400 granted: (400 − 2) ÷ 3 = 132.67 and (300 −
        // 2) ÷ 1.4286 = 208.6, so the height limit wins and the cell floors to 132.
        var cell = Math.Floor(Math.Min(
            (availableHeight - FrameBorder) / _symbolsInView,
            (availableWidth - FrameBorder) / SymbolAspect));
        // A cell under 1 px keeps the old layout. Both values are whole numbers, so the 0.5 test
        // catches an unchanged height and skips all element writes.
        if (cell < 1 || Math.Abs(cell - CellHeight) < 0.5)
        {
            return false;
        }

        CellHeight = cell;
        // The width is floored on its own so it is whole too: 132 × 1.4286 = 188.57 gives 188, so
        // the clip is 188 × 396 and the frame is 190 × 398.
        var cellWidth = Math.Floor(cell * SymbolAspect);
        var viewportHeight = cell * _symbolsInView;
        _frame.Width = cellWidth + FrameBorder;
        _frame.Height = viewportHeight + FrameBorder;
        _clipHost.Width = cellWidth;
        _clipHost.Height = viewportHeight;
        _clip.Rect = new Rect(0, 0, cellWidth, viewportHeight);
        _payline.Height = cell;
        for (var i = 0; i < _cells.Length; i++)
        {
            _cells[i].Width = cellWidth;
            _cells[i].Height = cell;
            Images[i].Width = cellWidth;
            Images[i].Height = cell;
        }

        // The per-row backlights overlay the cells rows -1, 0, +1 around the
        // win line; keep them flush with the cells they sit behind.
        for (var row = 0; row < _rowBacklights.Length; row++)
        {
            if (_rowBacklights[row] is not { } glow)
            {
                continue;
            }
            glow.Width = cellWidth;
            glow.Height = cell;
            if (glow.RenderTransform is TranslateTransform transform)
            {
                // Slot 0 moves up one cell, slot 1 stays on the payline row, and slot 2 moves down
                // one cell. A backlight without a TranslateTransform is only resized.
                transform.Y = (row - 1) * cell;
            }
        }

        return true;
    }

    /// <summary>Moves the strip. <paramref name="scrollFraction"/> is a number of symbol heights.</summary>
    public void Scroll(double scrollFraction)
    {
        _scrollFraction = scrollFraction;
        ApplyScrollTransform();
    }

    /// <summary>
    /// Applies a small settle offset in symbol heights, clamped to ±0.08.
    /// </summary>
    public void SetSettleOffset(double offsetFraction)
    {
        // For example, 0.2 becomes 0.08, which is about 10.6 px with a 132 px cell.
        _settleOffsetFraction = Math.Clamp(offsetFraction, -0.08, 0.08);
        ApplyScrollTransform();
    }

    private void ApplyScrollTransform()
    {
        // Before the first successful Resize, CellHeight is 0, so Y stays 0 whatever the offsets
        // are. With a total of 0.25 and a 132 px cell, Y is 33.
        Translate.Y = (_scrollFraction - _parkedStripOffset + _settleOffsetFraction + _symbolOffset) * CellHeight;
    }

    public void SuppressPayline(bool suppressed)
    {
        // Opacity keeps the payline's place in layout while it is hidden.
        _payline.Opacity = suppressed ? 0 : 1;
    }
}
