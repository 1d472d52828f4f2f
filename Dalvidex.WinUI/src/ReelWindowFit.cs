/*
 * The arithmetic of a reel window showing a given number of symbol pitches, centred on the win
 * line. The strip carries enough cells to cover the window at any scroll within one symbol, with
 * one spare cell at each end; the win-line cell sits in the middle of the strip, and the parked
 * offset shifts the strip so that cell's centre lands on the window's centre. FitBoxHoldingWinLine
 * sizes a window to whole-shape symbols at its width, keeping the win line where it is.
 */
namespace Dalvidex.WinUI;

/// <summary>How a reel window of so many symbols in view is filled and sized.</summary>
public static class ReelWindowFit
{
    /// <summary>Width ÷ height of a symbol cell, as the reel visual draws it.</summary>
    private const double SymbolAspect = 1.4285714285714286;

    /// <summary>The reel frame's border, both sides together.</summary>
    private const double FrameBorder = 2.0;

    /// <summary>
    /// The strip cell on the win line: the cells wholly or partly visible above it, plus one spare.
    /// Three symbols in view give cell 2; four give cell 3.
    /// </summary>
    public static int PaylineCellIndex(double symbolsInView) =>
        (int)Math.Ceiling((symbolsInView - 1) / 2) + 1;

    /// <summary>The cells the strip needs: as many again below the win-line cell as above it. Three symbols give five.</summary>
    public static int CellCount(double symbolsInView) => 2 * PaylineCellIndex(symbolsInView) + 1;

    /// <summary>
    /// How many symbol heights the strip is raised at rest, so the win-line cell's centre sits on
    /// the window's centre. Three symbols in view give 1; four give 1.5.
    /// </summary>
    public static double ParkedStripOffset(double symbolsInView) =>
        PaylineCellIndex(symbolsInView) + 0.5 - symbolsInView / 2;

    /// <summary>
    /// The top and height of a window <paramref name="width"/> wide whose symbols keep their true
    /// shape, with the same centre, and so the same win line, as the box at
    /// (<paramref name="y"/>, <paramref name="height"/>).
    /// </summary>
    public static (double Y, double Height) FitBoxHoldingWinLine(double y, double height, double width, double symbolsInView)
    {
        double fitted = (width - FrameBorder) / SymbolAspect * symbolsInView + FrameBorder;
        double winLine = y + height / 2;
        return (winLine - fitted / 2, fitted);
    }
}
