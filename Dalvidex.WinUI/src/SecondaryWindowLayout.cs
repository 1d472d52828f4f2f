/*
 * Builds the text blocks, bordered panels, stacks and scrolling root that secondary windows use,
 * so those windows share one look. Each call returns a new element whose colors are read from
 * application resources through Brush when the element is created.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dalvidex.WinUI;

/// <summary>
/// Shared chrome for the app's secondary windows — the palette and text/panel
/// helpers those windows would otherwise duplicate.
/// </summary>
internal static class SecondaryWindowLayout
{
    public static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brush("TextPrimaryBrush"),
    };

    /// <summary>The small accent-colored caption that names one panel.</summary>
    public static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        CharacterSpacing = 60,
        Foreground = Brush("AccentBrush"),
    };

    /// <summary>
    /// Wrapping lets caption and body text fit the width that Root constrains by disabling
    /// horizontal scrolling.
    /// </summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("TextSecondaryBrush"),
    };

    public static TextBlock Body(string text) => new()
    {
        Text = text,
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("TextPrimaryBrush"),
    };

    /// <summary>Selectable monospace text.</summary>
    public static TextBlock Mono(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Consolas"),
        FontSize = 12,
        IsTextSelectionEnabled = true,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("TextPrimaryBrush"),
    };

    /// <summary>The bordered/rounded panel a section lives in.</summary>
    public static Border Panel(UIElement content) => new()
    {
        Background = Brush("PanelBackgroundBrush"),
        BorderBrush = Brush("PanelBorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(16),
        Child = content,
    };

    /// <summary>
    /// Children are added in argument order; with no children, an empty panel with the given
    /// spacing is returned.
    /// </summary>
    public static StackPanel Stack(double spacing, params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = spacing };
        foreach (var child in children)
        {
            stack.Children.Add(child);
        }

        return stack;
    }

    /// <summary>
    /// Wraps a window's content in its ScrollViewer (20 px padding, vertical
    /// scroll only).
    /// </summary>
    public static FrameworkElement Root(UIElement content) => new ScrollViewer
    {
        Padding = new Thickness(20),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = content,
    };

    /// <summary>
    /// The key is read once, so the element keeps this brush instead of following later resource
    /// changes. The cast requires each key to name a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key)
        => (SolidColorBrush)Application.Current.Resources[key];
}
