/*
 * Every zoom input ends in Cabinet.SetZoomPercent or ResetCabinetZoom, and the step buttons add or
 * subtract ZoomStepPercent from Cabinet.ZoomPercent. UpdateEditorChromeScale copies
 * EditorChromeScale onto chrome stroke thicknesses and remembers it in _appliedChromeScale, so a
 * repeat call at the same scale returns at once.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI.Input;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    // ---- Zoom ----

    private void OnZoomNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Ignores NaN, which the number box reports when its text is cleared, and ignores any
        // change raised while _syncingZoom is set.
        if (!_syncingZoom && !double.IsNaN(args.NewValue))
            Cabinet.SetZoomPercent(args.NewValue);
    }

    private void OnZoomInClick(object sender, RoutedEventArgs e) =>
        Cabinet.SetZoomPercent(Cabinet.ZoomPercent + ZoomStepPercent);

    private void OnZoomOutClick(object sender, RoutedEventArgs e) =>
        Cabinet.SetZoomPercent(Cabinet.ZoomPercent - ZoomStepPercent);

    private void OnZoomResetClick(object sender, RoutedEventArgs e) => ResetCabinetZoom();

    /// <summary>View ▸ Zoom level ▸ [preset] — the Tag holds the percent.</summary>
    private void OnMenuViewZoomLevel(object sender, RoutedEventArgs e)
    {
        // A tag that is not a string parseable as a double leaves the zoom unchanged.
        if (sender is MenuFlyoutItem { Tag: string s } && double.TryParse(s, out var percent))
            Cabinet.SetZoomPercent(percent);
    }

    private void OnMenuViewZoomReset(object sender, RoutedEventArgs e) => ResetCabinetZoom();

    // ---- Chrome stroke scaling ----

    /// <summary>Pushes <see cref="EditorChromeScale"/> onto every editor-chrome element's
    /// StrokeThickness whenever it changes.</summary>
    private void UpdateEditorChromeScale()
    {
        var scale = EditorChromeScale;
        if (scale == _appliedChromeScale) return;
        _appliedChromeScale = scale;

        // Adorners multiply AdornerStrokeThickness by the scale, while the marquee, guides and
        // grid lines use the scale itself, so scale 0.5 gives 0.5-wide strokes.
        foreach (var adorner in _adorners.Values)
            adorner.StrokeThickness = AdornerStrokeThickness * scale;
        if (_marquee is not null)
            _marquee.StrokeThickness = scale;
        foreach (var line in _guideLines)
            line.StrokeThickness = scale;
        foreach (var line in _gridLines)
            line.StrokeThickness = scale;
        UpdateResizeHandles();
    }
}
