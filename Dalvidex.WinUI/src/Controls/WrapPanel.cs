/*
 * A panel that places its children left to right at their desired sizes and starts a new row
 * whenever the next child would pass the available width. WinUI 3 has no wrap panel of its own;
 * the toolbar's overflow drawer uses this one.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Dalvidex.WinUI.Controls;

/// <summary>
/// Lays children out in rows, wrapping at the available width.
/// </summary>
public sealed class WrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double rowWidth = 0, rowHeight = 0, width = 0, height = 0;
        foreach (UIElement child in Children)
        {
            child.Measure(availableSize);
            Size size = child.DesiredSize;
            // A child wider than the space still gets a row of its own rather than vanishing.
            if (rowWidth > 0 && rowWidth + size.Width > availableSize.Width)
            {
                width = Math.Max(width, rowWidth);
                height += rowHeight;
                rowWidth = rowHeight = 0;
            }
            rowWidth += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return new Size(Math.Max(width, rowWidth), height + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        foreach (UIElement child in Children)
        {
            Size size = child.DesiredSize;
            if (x > 0 && x + size.Width > finalSize.Width)
            {
                x = 0;
                y += rowHeight;
                rowHeight = 0;
            }
            child.Arrange(new Rect(x, y, size.Width, size.Height));
            x += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return finalSize;
    }
}
