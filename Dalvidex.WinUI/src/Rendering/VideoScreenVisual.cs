/*
 * Builds a non-interactive screen for one video element and keeps its picture current. The
 * constructor sets up a bordered panel around an Image, and SetFrame, called for each frame,
 * copies frame pixels into a reused WriteableBitmap. Board and Card record which element the
 * visual stands for.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Core.Devices;
using Dalvidex.Layout;

namespace Dalvidex.WinUI.Rendering;

/// <summary>
/// A VideoDisplayElement screen: a bezel panel holding a bitmap the renderer refreshes from
/// a Calypso emulation. The panel's colours resolve through LayoutBrushes; the picture stays
/// a WriteableBitmap so frames cost no allocation.
/// </summary>
internal sealed class VideoScreenVisual : Grid
{
    private readonly Image _picture;
    private WriteableBitmap _bitmap;

    public VideoScreenVisual(VideoDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        Board = element.Board;
        Card = element.Card;
        // Hit testing is off, so pointer input reaches whatever lies beneath the screen.
        IsHitTestVisible = false;

        _picture = new Image
        {
            Stretch = ToStretch(element.Fit),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        Border panel = new()
        {
            Background = LayoutBrushes.Resolve(element.ScreenColour, "VideoScreenBrush"),
            BorderBrush = LayoutBrushes.Resolve(element.BezelColour, "VideoBezelBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(element.BezelThickness),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(element.CornerRadius),
            Child = new Grid { Children = { _picture } }
        };
        AutomationProperties.SetName(_picture, element.Name ?? "Machine screen");
        Children.Add(panel);
    }

    public int Board { get; }

    public int Card { get; }

    /// <summary>Copies the latest rendered frame onto the screen, recreating the bitmap only
    /// when the frame size changed.</summary>
    public void SetFrame(CalypsoFrame frame)
    {
        if (frame is null)
        {
            return;
        }
        if (_bitmap is null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
        {
            // The new bitmap has to be assigned as Source, or the Image keeps showing the old one.
            _bitmap = new WriteableBitmap(frame.Width, frame.Height);
            _picture.Source = _bitmap;
        }
        using (Stream target = _bitmap.PixelBuffer.AsStream())
        {
            // Copies at most the buffer's length: a pixel array longer than Width × Height × 4 is
            // cut off, and a shorter one leaves the rest of the buffer as it was.
            target.Write(frame.Pixels, 0, (int)Math.Min(frame.Pixels.Length, target.Length));
        }
        // Without Invalidate the written pixels are not redrawn.
        _bitmap.Invalidate();
    }

    /// <summary>
    /// Any unrecognised fit falls back to Uniform.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Stretch ToStretch(ImageFit fit) => fit switch
    {
        ImageFit.Fill => Microsoft.UI.Xaml.Media.Stretch.Fill,
        ImageFit.UniformToFill => Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        ImageFit.None => Microsoft.UI.Xaml.Media.Stretch.None,
        _ => Microsoft.UI.Xaml.Media.Stretch.Uniform
    };
}
