/*
 * Builds a static paytable panel. The constructor stacks an optional caption and one row per
 * WinPlanRow, and each row holds a fixed-size image cell per symbol name plus an optional award
 * text. A cell's picture is found by mapping the symbol name through the catalog to an asset key
 * and then looking that key up in the supplied images; any gap in that chain leaves the cell empty
 * instead of failing. The whole stack sits in a Viewbox inside a bordered panel, so it scales to
 * the element's size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Core.Reels;
using Dalvidex.Layout;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// A WinPlanElement: the paytable reel strips, rows and win amounts, composed off the
/// active title's own reel art. The page passes the resolved ReelStripCatalog for its
/// machine and the decoded symbol images; the renderer owns the plan's geometry and
/// colours.
/// </summary>
internal sealed class WinPlanVisual : Grid
{
    /// <summary>Reel art cell size.</summary>
    private const double CellWidth = 68;
    private const double CellHeight = 47.6;
    private const double CellGap = 6;
    private const double RowGap = 10;

    public WinPlanVisual(
        WinPlanElement element,
        ReelStripCatalog catalog,
        IReadOnlyDictionary<string, BitmapImage> symbolImages)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(symbolImages);
        // The panel is not hit-testable, so pointer input passes through it.
        IsHitTestVisible = false;

        StackPanel content = new() { Spacing = RowGap };
        // The caption needs both the flag and non-empty text.
        if (element.ShowCaption && !string.IsNullOrEmpty(element.Caption))
        {
            content.Children.Add(new TextBlock
            {
                Text = element.Caption,
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = LayoutBrushes.Resolve(element.CaptionColour, "WinPlanCaptionBrush"),
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
            });
        }

        foreach (WinPlanRow row in element.Rows)
        {
            // Rows appear in the order of element.Rows.
            content.Children.Add(BuildRow(element, row, catalog, symbolImages));
        }

        // Viewbox scales the whole plan (captions too) to whatever rect the composition
        // gives the element.
        Border paper = new()
        {
            Background = LayoutBrushes.Resolve(element.PanelColour, "WinPlanPaperBrush"),
            BorderBrush = LayoutBrushes.Resolve(element.BorderColour, "WinPlanEdgeBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(3),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(element.CornerRadius),
            Padding = new Microsoft.UI.Xaml.Thickness(14, 12, 14, 12),
            Child = new Viewbox
            {
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Child = content
            }
        };
        if (!string.IsNullOrEmpty(element.Name))
        {
            AutomationProperties.SetName(paper, element.Name);
        }
        Children.Add(paper);
    }

    private static FrameworkElement BuildRow(
        WinPlanElement element,
        WinPlanRow row,
        ReelStripCatalog catalog,
        IReadOnlyDictionary<string, BitmapImage> symbolImages)
    {
        StackPanel line = new()
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };

        StackPanel cells = new()
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = CellGap,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        foreach (string symbolName in row.Symbols)
        {
            // Cells follow row.Symbols in order, and a repeated name gives a repeated cell.
            cells.Children.Add(BuildCell(element, symbolName, catalog, symbolImages));
        }
        line.Children.Add(cells);

        // A row with a null or empty award shows cells only.
        if (!string.IsNullOrEmpty(row.Award))
        {
            line.Children.Add(new TextBlock
            {
                Text = row.Award,
                FontSize = 34,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = LayoutBrushes.Resolve(element.AwardColour, "WinPlanAwardBrush"),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                MinWidth = 80
            });
        }
        return line;
    }

    private static FrameworkElement BuildCell(
        WinPlanElement element,
        string symbolName,
        ReelStripCatalog catalog,
        IReadOnlyDictionary<string, BitmapImage> symbolImages)
    {
        // The image keeps its fixed 68 × 47.6 size even when no source is found, so an unresolved
        // symbol leaves a blank bordered cell of the same size and the row keeps its shape.
        Image image = new()
        {
            Width = CellWidth,
            Height = CellHeight,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill
        };
        string asset = ResolveAsset(element.ReelIndex, symbolName, catalog);
        // Needs both a resolved asset key and a decoded image for that key; only then does the
        // cell get a picture and an automation name.
        if (!string.IsNullOrEmpty(asset) && symbolImages.TryGetValue(asset, out BitmapImage bitmap))
        {
            image.Source = bitmap;
            AutomationProperties.SetName(image, symbolName + " symbol");
        }

        return new Border
        {
            BorderBrush = LayoutBrushes.Resolve(element.BorderColour, "WinPlanEdgeBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(3),
            Child = image
        };
    }

    /// <summary>
    /// Returns null for a missing catalog, an unknown reel, or a symbol the reel lacks, which is
    /// when GetSymbol throws KeyNotFoundException; other exceptions still propagate.
    /// </summary>
    private static string ResolveAsset(int reelIndex, string symbolName, ReelStripCatalog catalog)
    {
        if (catalog is null || !catalog.TryGetReel(reelIndex, out ReelStripDefinition _))
        {
            return null;
        }
        try
        {
            return catalog.GetSymbol(reelIndex, symbolName).Asset;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }
}
