/*
 * Axis-aligned board rectangle; Contains counts points lying exactly on any edge as inside.
 */
namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// A rectangle on the board.
/// </summary>
public readonly record struct BoardBounds(
    double X,
    double Y,
    double Width,
    double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    public bool Contains(double x, double y) =>
        x >= X && x <= Right && y >= Y && y <= Bottom;
}
