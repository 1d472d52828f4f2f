/*
 * The two geometry groups the editor grid is drawn into while DrawGrid builds it: every fourth line
 * goes to the major group and the rest to the minor one (see MainWindow's Ruler and Chrome, which
 * take it by reference).
 */
using Microsoft.UI.Xaml.Media;

namespace Dalvidex.WinUI;

/// <summary>
/// The grid rulings under construction: major and minor lines kept apart so each is drawn in its
/// own colour.
/// </summary>
internal struct GridRulings
{
    public GeometryGroup major;
    public GeometryGroup minor;
}
