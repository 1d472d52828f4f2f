/*
 * The width and height rows of the new-layout dialog. Both boxes take arithmetic, so 800*1.5 is
 * 1200. The page keeps its footprint: when the width changes the height is worked out again so the
 * width times the height stays what it was. TryGetNumber and TryGetHeight read the boxes back and
 * report a refused value by the index of its message: 0 not a number, 1 too small, 2 too large.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalvidex.WinUI;

/// <summary>Width and height rows that keep the page's footprint.</summary>
internal sealed class ItemsMathPanel : StackPanel
{
    private readonly NumberBox _width;
    private readonly NumberBox _height;
    private readonly double _minimumWidth;
    private readonly double _footprint;

    public ItemsMathPanel(double width, double height, double minimumWidth, double minimumFootprint)
    {
        _minimumWidth = minimumWidth;
        _footprint = width * height;
        Spacing = 8;
        _width = Row("Width", width, minimumWidth);
        _height = Row("Height", Math.Round(height), Math.Ceiling(minimumFootprint / width));
        // An emptied or unreadable width leaves the height as it was.
        _width.ValueChanged += (_, args) =>
        {
            if (double.IsFinite(args.NewValue) && args.NewValue > 0)
            {
                _height.Value = Math.Round(_footprint / args.NewValue);
            }
        };
        Children.Add(_width);
        Children.Add(_height);
    }

    private static NumberBox Row(string header, double value, double minimum) => new()
    {
        Header = header,
        Value = value,
        Minimum = minimum,
        AcceptsExpression = true,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
        HorizontalAlignment = HorizontalAlignment.Left,
        Width = 220,
        // Out-of-range entries are kept as typed, so TryGetNumber can say what was wrong.
        ValidationMode = NumberBoxValidationMode.Disabled,
    };

    /// <summary>The width, or false with the index of the message saying why not.</summary>
    public bool TryGetNumber(out double width, out int message)
    {
        width = _width.Value;
        message = !double.IsFinite(width) ? 0 : width < _minimumWidth ? 1 : width > LayoutDialogs.MaximumCabinetWidth ? 2 : -1;
        return message < 0;
    }

    /// <summary>The height within <paramref name="minimum"/> and <paramref name="maximum"/>, or false with the index of the message.</summary>
    public bool TryGetHeight(double minimum, double maximum, out double height, out int message)
    {
        height = _height.Value;
        message = !double.IsFinite(height) ? 0 : height <= 0 || height < minimum ? 1 : height > maximum ? 2 : -1;
        return message < 0;
    }
}
