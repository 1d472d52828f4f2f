/*
 * Wraps a caller-built artwork view in its own secondary window, which the shared chrome helper
 * titles and sizes at 900 by 700; a null view throws at once.
 */
using Microsoft.UI.Xaml;

namespace Dalvidex.WinUI;

/// <summary>
/// A secondary window that hosts the reel symbol artwork view.
/// </summary>
public sealed class ReelSymbolArtworkWindow : Window
{
    /// <summary>Open a window showing <paramref name="content"/>.</summary>
    public ReelSymbolArtworkWindow(FrameworkElement content)
    {
        ArgumentNullException.ThrowIfNull(content);
        Title = "Reel symbol artwork";
        Content = content;
        DalvidexWindowChrome.PrepareSecondary(this, 900, 700);
    }
}
