/*
 * Holds the main window's fixed settings, small record types and helpers for drawing the canvas
 * grid and editor chrome and for reporting download progress. Ruler sorts each grid line geometry
 * into the major or minor group of a GridRulings by its index. Chrome turns one filled group
 * into a single path that does not take hits, places it behind the editor layer's other content
 * and records it in _gridLines. Downloading writes a whole-number percentage into the notice bar.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    private static readonly nuint AspectRatioSubclassId = 2;
    private static readonly nint HtCaption = 2;
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BindingPickerRefresh = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan LampIdentifyBlink = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Minor lines are white at alpha 48 and major lines white at alpha 88, so major lines show
    /// brighter over the canvas.
    /// </summary>
    private static readonly Windows.UI.Color GridColour = Windows.UI.Color.FromArgb(48, 255, 255, 255);
    private static readonly Windows.UI.Color GridMajorColour = Windows.UI.Color.FromArgb(88, 255, 255, 255);
    private static readonly Windows.UI.Color GroupOutlineColour = Windows.UI.Color.FromArgb(255, 232, 166, 58);
    private static readonly Windows.UI.Color GuideColour = Windows.UI.Color.FromArgb(255, 24, 200, 200);
    /// <summary>
    /// Each entry pairs an element kind with its tool label and glyph string; VfdDisplay and
    /// LedDisplay use the same glyph, so only their labels tell them apart.
    /// </summary>
    private static readonly ValueTuple<InsertElementKind, string, string>[] InsertTools =
    [
        (InsertElementKind.StaticImage, "Image", "\uEB9F"),
        (InsertElementKind.GlassOverlay, "Glass", "\uE706"),
        (InsertElementKind.TextLabel, "Text", "\uE8D2"),
        (InsertElementKind.Lamp, "Lamp", "\uEA80"),
        (InsertElementKind.Button, "Button", "\uE8FB"),
        (InsertElementKind.ReelWindow, "Reel", "\uE7C4"),
        (InsertElementKind.VfdDisplay, "VFD", "\uE950"),
        (InsertElementKind.LedDisplay, "LED", "\uE950"),
        (InsertElementKind.PayoutChute, "Payout", "\uE8C7"),
        (InsertElementKind.WinPlan, "Wins", "\uE9D9"),
        (InsertElementKind.VideoDisplay, "Screen", "\uE7F4"),
        (InsertElementKind.Background, "Back", "\uE91B"),
    ];
    /// <summary>
    /// Always empty and only exposed read-only, so one instance can be shared wherever no artwork
    /// applies.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BitmapImage> NoArtwork =
        new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] PreferredInputOrder =
        ["cancel", "hold-1", "hold-2", "hold-3", "collect", "transfer", "autoplay", "start"];

    /// <summary>
    /// An item counts as backlit exactly when TryGetPhotoFrame succeeds for its element's board;
    /// the frame it finds is thrown away.
    /// </summary>
    private bool Backlit((string Slug, LayoutElement Element) item) =>
        TryGetPhotoFrame(item.Element.Board, out _);

    private sealed record DockSplitter(
        FrameworkElement Panel, bool WidensRightwards, Action<int> Persist)
    {
        /// <summary>
        /// Not required, so a splitter built without it leaves Follow null.
        /// </summary>
        public Action<double> Follow { get; init; }
    }

    private sealed class NamedLampPickerRow
    {
        public required string Slug { get; init; }
        public required string DisplayName { get; init; }
        public required int MatrixRow { get; init; }
        public required int MatrixColumn { get; init; }
        public required Button Container { get; init; }
        public required Shapes.Ellipse Dot { get; init; }
        public bool Lit { get; set; }
    }

    private sealed record MatrixLampCell(int Row, int Column, string Slug, string DisplayName, Border Cell);

    private sealed record ButtonAction(string Label, string Input, int? CoinChannel);

    private sealed record PendingExtract(string What, Func<ElementBounds, Task> Complete);

    /// <summary>
    /// Indexes 0, 4 and 8 go to major and 1, 2 and 3 to minor; a negative index such as -4 also
    /// gives remainder 0 and goes to major, while -1 gives -1 and goes to minor.
    /// </summary>
    private void Ruler(int index, Geometry line, ref GridRulings rulings)
    {
        // Every fourth line is a major one.
        (index % 4 == 0 ? rulings.major : rulings.minor).Children.Add(line);
    }

    private void Chrome(GeometryGroup lines, Windows.UI.Color colour, ref GridRulings rulings)
    {
        // An empty group adds nothing, so neither the editor layer nor _gridLines gets an empty
        // path.
        if (lines.Children.Count == 0)
        {
            return;
        }
        Shapes.Path path = new()
        {
            Data = lines,
            Stroke = new SolidColorBrush(colour),
            StrokeThickness = EditorChromeScale,
            IsHitTestVisible = false,
        };
        // Keeps the lines beneath children left at the default z-index of 0.
        Canvas.SetZIndex(path, -1);
        Cabinet.EditorLayer.Children.Add(path);
        _gridLines.Add(path);
    }

    /// <summary>
    /// The P0 format multiplies by 100 and rounds to no decimals, so 0.456 shows as about 46
    /// percent.
    /// </summary>
    private void Downloading(double fraction) => NoticeBar.Message = $"Downloading... {fraction:P0}";

}
