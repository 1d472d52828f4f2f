/*
 * Builds an interactive slot-machine cabinet surface from a LayoutManifest and keeps it in step
 * with the emulated machine. Load clears the previous cabinet, resolves the skin, indexes the
 * symbol art and each board's strip catalogue, then turns every element into a visual on
 * LayoutCanvas and records it in a per-kind list. Update stores the snapshot and hands it to each
 * list in turn: the driven board reads the snapshot's own fields, and every other board reads its
 * BoardSnapshot. A Rendering hook re-applies lamps, decays reel peeks, advances settle bounces and
 * ticks payout chutes on every frame. Pointer handlers raise InputChanged, CoinInserted and
 * BoardSelected, and a CompositeTransform on ContentRoot carries the user's zoom and pan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.System;
using FontWeight = Windows.UI.Text.FontWeight;
using Dalvidex.Layout;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Reels;
using Dalvidex.Core.Soak;
using Dalvidex.Editing;
using Dalvidex.WinUI.Rendering;

namespace Dalvidex.WinUI.Controls;

/// <summary>
/// The cabinet, redrawn entirely from the layout manifest: panels, images, lamps, buttons,
/// reels, displays, and the ROM it simulates. A stock machine and a converted one are both just
/// data this builds — the difference is what the manifest says, nothing here.
/// </summary>
public sealed partial class CabinetView : UserControl
{
    /// <summary>
    /// Each lamp visual paired with the board it belongs to. ApplyLampStates walks this list on
    /// every snapshot and every frame, looking the lamp's name up in that board's named lamps.
    /// </summary>
    private readonly List<(int Board, LampVisual Lamp)> _lamps = [];
    /// <summary>
    /// One entry per reel row highlight built by BuildRowBacklights. The tint is the same object
    /// whose Fill the highlight Border paints with, so applying it relights the highlight directly.
    /// </summary>
    private readonly List<(int Board, string Lamp, LampTint Tint)> _reelBacklights = [];
    /// <summary>
    /// Every built button, with or without a lamp; ApplyLampStates skips those whose Tint is null.
    /// </summary>
    private readonly List<ButtonVisual> _buttons = [];
    /// <summary>
    /// Keyed by board and ROM reel index. BuildReelWindow throws on a repeated key, so each ROM
    /// reel has at most one window per board.
    /// </summary>
    private readonly Dictionary<(int Board, int Index), ReelWindowVisual> _reels = [];
    /// <summary>
    /// Drag-to-peek state for each reel window, under the same key as its window; created in
    /// AttachReelPeek.
    /// </summary>
    private readonly Dictionary<(int Board, int Index), ReelPeek> _peeks = [];
    /// <summary>
    /// Maps each viewport host grid back to its reel visual and board, so the shared SizeChanged
    /// handler can find what to resize. Clear unhooks the handler from every key before the map is
    /// emptied.
    /// </summary>
    private readonly Dictionary<Grid, ReelViewport> _reelViewports = [];
    private readonly List<(VfdDisplayElement Element, DisplayVisual Visual)> _vfdDisplays = [];
    private readonly List<(LedDisplayElement Element, DisplayVisual Visual)> _ledDisplays = [];
    private readonly List<(MoneyReadoutElement Element, TextBlock Text)> _moneyReadouts = [];
    /// <summary>
    /// One settle effect per reel window. It observes stops in FeedReelWindow and is advanced by
    /// elapsed time in OnRenderFrame.
    /// </summary>
    private readonly Dictionary<(int Board, int Index), ReelSettleEffect> _settleEffects = [];
    /// <summary>
    /// Only the driven board's chutes. These are the ones Update hands a dispensed-coin count.
    /// </summary>
    private readonly List<PayoutChuteVisual> _payoutChutes = [];
    /// <summary>
    /// Every chute on every board. All of them are ticked each render frame so a drop in progress
    /// keeps animating.
    /// </summary>
    private readonly List<PayoutChuteVisual> _allPayoutChutes = [];
    private readonly List<VideoScreenVisual> _videoScreens = [];
    private static readonly Windows.UI.Color RowBacklightColour = Windows.UI.Color.FromArgb(0x50, 0xFF, 0xF2, 0xD0);
    /// <summary>
    /// Every placed visual by element id, compared ordinally. A later element with the same id
    /// replaces the earlier entry. PreviewBounds, AttachGlow and FindPayoutChute all look visuals
    /// up here.
    /// </summary>
    private readonly Dictionary<string, PlacedElement> _placed = new(StringComparer.Ordinal);
    /// <summary>
    /// Strip catalogue per board, filled in Load from each ROM's image digest; reels and win plans
    /// on a board without an entry paint nothing from it.
    /// </summary>
    private readonly Dictionary<int, ReelStripCatalog> _reelCatalogs = [];
    // Symbols are keyed by NAME — the symbol list is backend-agnostic and the asset is
    // found from its catalogue entry. Themes are keyed by their strip binding.
    private IReadOnlyDictionary<string, BitmapImage> _symbolImages = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, BitmapImage> _symbolThemes = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
    /// <summary>
    /// Effect strengths are fractions from 0 to 1. They keep these defaults until
    /// ConfigureVisualEffects is first called.
    /// </summary>
    private double _lampBloomStrength = 1;
    private double _displayGlowStrength = 0.25;
    /// <summary>
    /// Bounce amount and stop firmness are passed straight to ReelSettleEffect.Advance on every
    /// frame while the bounce is on.
    /// </summary>
    private double _reelSettleBounceAmount = 0.25;
    private double _reelStopFirmness = 0.7;
    /// <summary>
    /// The manifest's host board, or 0 when it names none. This board's lamps, reels, displays and
    /// stats come from the snapshot's top-level fields rather than from its Boards list.
    /// </summary>
    private int _drivenBoard;

    /// <summary>
    /// Used only to decide which payout chutes receive snapshot counts.
    /// </summary>
    private bool IsDriven(LayoutElement element) => element.Board == _drivenBoard;

    /// <summary>
    /// Linear search of the last stored snapshot's boards. It returns null before any snapshot
    /// arrives or when the board is absent from it. Update stores the snapshot before drawing, so
    /// during an update this reads the same snapshot the caller passed.
    /// </summary>
    private BoardSnapshot? BoardState(int board)
    {
        foreach (var candidate in _lastSnapshot?.Boards ?? [])
        {
            if (candidate.Board == board) return candidate;
        }
        return null;
    }
    /// <summary>
    /// While this is null (before Load, after Unload) UpdateReels draws nothing.
    /// </summary>
    private ReelStripLibrary? _reelLibrary;
    /// <summary>
    /// The most recent snapshot. Load replays it onto a freshly built cabinet, and peek drags,
    /// viewport resizes and the render loop repaint from it.
    /// </summary>
    private CabinetSnapshot? _lastSnapshot;
    /// <summary>
    /// Keeps Loaded from subscribing to CompositionTarget.Rendering twice.
    /// </summary>
    private bool _renderingHooked;
    private const int RomDerivedCalibration = 0;

    /// <summary>
    /// Stopwatch ticks at the previous render frame. Zero means there is no previous frame, and
    /// that frame gets an elapsed time of 0.
    /// </summary>
    private long _lastRenderTimestamp;
    private double _glassReflectionStrength;
    private bool _reelSettleBounce;

    /// <summary>What a player is shown before the first reading: dashes, not a balance nobody played.</summary>
    private const string MoneyDashes = "--.--";

    /// <summary>How far a disabled-in-play widget retreats: present to the maintainer in the Editor, absent from a player.</summary>
    private const double HiddenInPlayOpacity = 0.45;
    /// <summary>A dark lamp's face legend, at rest: faint against the off mask, carried up with its brightness.</summary>
    private const double DarkLegendOpacity = 0.35;
    /// <summary>
    /// Zoom is clamped between these. 1 is the Viewbox's own fit, so the cabinet can never be shown
    /// smaller than the view.
    /// </summary>
    private const double MinZoom = 1;
    private const double MaxZoom = 8;
    /// <summary>
    /// Per-board bounding boxes, the boards that count as stations, and the boards a click may
    /// select, all from StationFocus in Load. Clear resets them to empty.
    /// </summary>
    private IReadOnlyDictionary<int, BoardBounds> _boardBoxes = new Dictionary<int, BoardBounds>();
    private IReadOnlyList<int> _stationBoards = [];
    private IReadOnlyList<int> _pointerBoards = [];

    /// <summary>
    /// The physical-key bindings the manifest declared, as input names.
    /// Each carries the board its button lives on, so a player's key
    /// reaches THEIR board.
    /// </summary>
    public IReadOnlyList<(KeyChord Key, string Input, int? CoinChannel, int Board)> KeyBindings { get; private set; }
        = Array.Empty<(KeyChord, string, int?, int)>();
    /// <summary>
    /// The bar under the active station. It is created on first use, lives on GlowOverlay, and is
    /// re-created after Clear empties that overlay.
    /// </summary>
    private Rectangle? _activeMarker;
    private int? _activeBoard;
    /// <summary>
    /// Station frames currently drawn, plus the box dictionary they were drawn from.
    /// EnsureBoardFrames compares that reference to decide whether to rebuild.
    /// </summary>
    private readonly List<(int Board, Rectangle Box)> _boardFrames = [];
    private IReadOnlyDictionary<int, BoardBounds>? _framedBoxes;
    private double _frameThickness = 1;
    private bool _stationOutlines = true;
    private double _zoom = 1;
    /// <summary>
    /// Pan offsets in ContentRoot units, written as the transform's TranslateX/Y. ClampPan keeps
    /// each one between size × (1 − zoom) and 0.
    /// </summary>
    private double _panX;
    private double _panY;
    /// <summary>
    /// An active pan drag and the pointer that owns it; moves from any other pointer are ignored.
    /// </summary>
    private bool _panning;
    private uint _panPointerId;
    private Point _lastPanPosition;

    /// <summary>
    /// Zoom handlers are registered before the station click handler. The ContentRoot handler
    /// passes handledEventsToo, so a press that a button or reel peek already handled still selects
    /// that station.
    /// </summary>
    public CabinetView()
    {
        InitializeComponent();
        InitialiseZoom();
        ContentRoot.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnContentPointerPressed), true);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>The layer the Editor draws its cursors and handles on.</summary>
    internal CursorCanvas EditorLayer => EditOverlay;

    /// <summary>
    /// Read by Place when an element is built, and by reel peeks on each press. To affect how
    /// HideInViewMode elements appear, it has to be set before Load.
    /// </summary>
    internal bool EditMode { get; set; }

    /// <summary>
    /// Assigning the same value does nothing; a change redraws the station frames and moves the
    /// active marker.
    /// </summary>
    internal int? ActiveBoard
    {
        get => _activeBoard;
        set
        {
            if (_activeBoard == value) return;
            _activeBoard = value;
            ApplyActiveBoard();
        }
    }

    /// <summary>
    /// Each strength is clamped to 0–100 and divided by 100; for example 150 becomes 1.0 and 40
    /// becomes 0.4. The master switch zeroes bloom, glow and reflection and turns off the bounce,
    /// but the bounce amount and firmness are stored either way.
    /// </summary>
    public void ConfigureVisualEffects(
        bool enabled,
        bool lampBloom,
        int lampBloomStrength,
        bool displayGlow,
        int displayGlowStrength,
        bool glassReflection,
        int glassReflectionStrength,
        bool reelSettleBounce,
        int reelSettleBounceAmount,
        int reelStopFirmness)
    {
        _lampBloomStrength = enabled && lampBloom
            ? Math.Clamp(lampBloomStrength, 0, 100) / 100.0
            : 0;
        _displayGlowStrength = enabled && displayGlow
            ? Math.Clamp(displayGlowStrength, 0, 100) / 100.0
            : 0;
        _glassReflectionStrength = enabled && glassReflection
            ? Math.Clamp(glassReflectionStrength, 0, 100) / 100.0
            : 0;
        _reelSettleBounce = enabled && reelSettleBounce;
        _reelSettleBounceAmount = Math.Clamp(reelSettleBounceAmount, 0, 100) / 100.0;
        _reelStopFirmness = Math.Clamp(reelStopFirmness, 0, 100) / 100.0;

        // Display glow and reflection take effect immediately. Lamp bloom waits for the next
        // ApplyLampStates, which the render loop runs every frame.
        foreach (var display in _vfdDisplays)
        {
            display.Visual.SetGlowStrength(_displayGlowStrength);
        }
        foreach (var display in _ledDisplays)
        {
            display.Visual.SetGlowStrength(_displayGlowStrength);
        }
        ApplyGlassReflectionStrength();

        // Turning the bounce off settles the reels on the spot, rather than leaving a reel
        // stuck wherever a bounce had got to while the effect was still on.
        if (!_reelSettleBounce)
        {
            foreach (var ((board, reelIndex), effect) in _settleEffects)
            {
                effect.Reset();
                if (_reels.TryGetValue((board, reelIndex), out var reel))
                {
                    reel.Visual.SetSettleOffset(0);
                }
            }
        }
    }

    /// <summary>
    /// Builds the cabinet for a layout and the ROM it simulates. The caller supplies
    /// each board's image digest; this finds the strip catalog it belongs to and keeps the
    /// symbol art the cabinet's reels refer to.
    /// </summary>
    public void Load(LayoutManifest manifest, ReelStripLibrary reelLibrary, IReadOnlyDictionary<int, string> boardImageDigests, IReadOnlyDictionary<string, BitmapImage> symbolImages, IReadOnlyDictionary<string, BitmapImage> assetImages, Guid? skinId = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(reelLibrary);
        ArgumentNullException.ThrowIfNull(boardImageDigests);
        ArgumentNullException.ThrowIfNull(symbolImages);
        ArgumentNullException.ThrowIfNull(assetImages);

        // Clear removes the previous layout's visuals, lists and key bindings. The last snapshot
        // is kept so it can be replayed onto the new cabinet at the end.
        Clear();
        // A visual-only skin is a different presentation of the SAME machine: resolved
        // here, once, so reels, buttons, displays and Editor probes all agree on what the
        // cabinet looks like.
        manifest = CabinetSkinVisuals.Resolve(manifest, skinId);
        Manifest = manifest;
        _reelLibrary = reelLibrary;
        // Symbol images are keyed by symbol NAME, case-insensitively; a .bmp asset also
        // answers to its file name, overriding the by-name entry.
        var legacyImages = new Dictionary<string, BitmapImage>(symbolImages, StringComparer.OrdinalIgnoreCase);
        // By-name images are copied in first, so a .bmp asset's file name overrides any entry with
        // the same key; for example "art/Bell.bmp" also answers to "Bell.bmp".
        foreach (var (path, image) in assetImages)
        {
            if (path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
            {
                legacyImages[System.IO.Path.GetFileName(path)] = image;
            }
        }

        var symbolThemes = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
        // Reel theme entries whose asset id is not loaded are skipped. A binding that is a symbol
        // key goes to the per-strip themes; any other binding joins the shared images and
        // overrides them.
        foreach (var (binding, id) in manifest.ReelTheme)
        {
            if (!assetImages.TryGetValue(id, out var image)) continue;
            if (ReelSymbolKey.IsSymbolKey(binding)) symbolThemes[binding] = image;
            else legacyImages[binding] = image;
        }
        _symbolImages = legacyImages;
        _symbolThemes = symbolThemes;
        // Each board's reel geometry comes from ITS OWN ROM's catalogue: two boards on
        // the same harness normally share a strip set, but "normally" is not a property
        // to build a display from.
        foreach (var rom in manifest.Roms)
        {
            // A board with no digest supplied asks the library for the catalogue of an empty
            // digest.
            _reelCatalogs[rom.Board] = reelLibrary.ForImage(
                boardImageDigests.GetValueOrDefault(rom.Board, string.Empty));
        }

        _drivenBoard = manifest.HostBoard()?.Board ?? 0;
        // All four layers get the canvas size, so overlay glows, reflections and editor handles
        // share the elements' coordinates.
        LayoutCanvas.Width = manifest.CanvasWidth;
        LayoutCanvas.Height = manifest.CanvasHeight;
        GlowOverlay.Width = manifest.CanvasWidth;
        GlowOverlay.Height = manifest.CanvasHeight;
        GlassReflectionOverlay.Width = manifest.CanvasWidth;
        GlassReflectionOverlay.Height = manifest.CanvasHeight;
        EditOverlay.Width = manifest.CanvasWidth;
        EditOverlay.Height = manifest.CanvasHeight;
        LayoutCanvas.Background = LayoutBrushes.ResolveOrNull(manifest.BackgroundColour);
        // Sizes ContentRoot and applies the origin shift before anything is built, so the pan
        // clamp sees the final content size.
        FitToContentBounds(manifest);

        // Filled by BuildButton as buttons declare keys, then published as KeyBindings once every
        // element is built.
        var chords = new List<(KeyChord, string, int?, int)>();
        foreach (var element in manifest.Elements)
        {
            BuildElement(element, assetImages, chords);
        }
        // Built after the elements and on its own overlay, so the reflection sits over every
        // element.
        BuildGlassReflection(manifest);

        KeyBindings = chords;
        // These dictionaries are new references, so the ApplyActiveBoard below rebuilds the
        // station frames for the new layout.
        _boardBoxes = StationFocus.BoardBoxes(manifest);
        _stationBoards = StationFocus.StationBoards(manifest);
        _pointerBoards = StationFocus.PointerBoards(manifest);
        ApplyActiveBoard();
        // Replays the last snapshot so the new cabinet shows the machine's state at once, without
        // waiting for the next update.
        if (_lastSnapshot is not null) Update(_lastSnapshot);
    }

    /// <summary>
    /// InputChanged carries an input name with true on press and false on release. CoinInserted
    /// carries a coin channel and board. BoardSelected carries the station clicked. ZoomChanged
    /// passes this view as its argument.
    /// </summary>
    public event EventHandler<CabinetInputEventArgs>? InputChanged;
    public event EventHandler<CabinetCoinEventArgs>? CoinInserted;
    public event EventHandler<int>? BoardSelected;
    public event EventHandler<CabinetView>? ZoomChanged;

    public LayoutManifest? Manifest { get; private set; }

    /// <summary>
    /// After this, UpdateReels draws nothing until the next Load supplies a reel library.
    /// </summary>
    public void Unload()
    {
        Clear();
        Manifest = null;
        _lastSnapshot = null;
        _reelLibrary = null;
        _symbolImages = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
    }

    /// <summary>Re-draws from a snapshot: the lamps, the readouts, the reel positions.</summary>
    public void Update(CabinetSnapshot snapshot)
    {
        // The snapshot is stored before anything is drawn because BoardState, used by several of
        // the updates below, reads the stored snapshot rather than this argument.
        ArgumentNullException.ThrowIfNull(snapshot);
        _lastSnapshot = snapshot;
        UpdateReels(snapshot);
        UpdateDisplays(snapshot);
        UpdateMoneyReadouts(snapshot);
        UpdateVideoScreens(snapshot);
        ApplyLampStates(snapshot);
        // Only driven-board chutes receive a count; chutes on other boards are ticked by the
        // render loop alone.
        foreach (var chute in _payoutChutes)
        {
            chute.OnSnapshot(CoinsDispensedFor(snapshot, chute.Board));
        }
    }

    /// <summary>A board's dispensed-coin counter: its own where the snapshot carries that board, else the driven board's.</summary>
    private long CoinsDispensedFor(CabinetSnapshot snapshot, int board)
    {
        if (board == _drivenBoard) return snapshot.CoinsDispensed;
        foreach (var candidate in snapshot.Boards)
        {
            if (candidate.Board == board) return candidate.CoinsDispensed;
        }
        return snapshot.CoinsDispensed;
    }

    /// <summary>
    /// Moves a placed visual for an Editor preview without rebuilding it. A zero width or height
    /// keeps the current size. The glow moves by the difference from the element's stored position;
    /// an element at X 100 previewed at X 130 shifts its glow by 30. The element record itself is
    /// untouched.
    /// </summary>
    internal void PreviewBounds(string id, ElementBounds bounds)
    {
        if (!_placed.TryGetValue(id, out var placed)) return;

        var visual = placed.Visual;
        if (bounds.Width > 0) visual.Width = bounds.Width;
        if (bounds.Height > 0) visual.Height = bounds.Height;
        Canvas.SetLeft(visual, bounds.X);
        Canvas.SetTop(visual, bounds.Y);
        placed.Glow?.Offset(bounds.X - placed.Element.X, bounds.Y - placed.Element.Y);
    }

    private void Clear()
    {
        // The SizeChanged handler is unhooked while the viewport grids are still known; once the
        // map is cleared they cannot be found.
        foreach (var grid in _reelViewports.Keys)
        {
            grid.SizeChanged -= OnReelViewportSizeChanged;
        }

        // Emptying GlowOverlay also removes the station frames and marker. The fresh _boardBoxes
        // reference assigned below makes EnsureBoardFrames rebuild them.
        LayoutCanvas.Children.Clear();
        GlowOverlay.Children.Clear();
        GlassReflectionOverlay.Children.Clear();
        _lamps.Clear();
        _reelBacklights.Clear();
        _buttons.Clear();
        _reels.Clear();
        _reelCatalogs.Clear();
        _reelViewports.Clear();
        _peeks.Clear();
        _settleEffects.Clear();
        _vfdDisplays.Clear();
        _ledDisplays.Clear();
        _moneyReadouts.Clear();
        _payoutChutes.Clear();
        _allPayoutChutes.Clear();
        _videoScreens.Clear();
        _placed.Clear();
        KeyBindings = Array.Empty<(KeyChord, string, int?, int)>();
        _boardBoxes = new Dictionary<int, BoardBounds>();
        _stationBoards = [];
        _pointerBoards = [];
        // The old marker went with GlowOverlay's children, so ApplyActiveBoard must create a new
        // one.
        _activeMarker = null;
    }

    private void BuildElement(LayoutElement element, IReadOnlyDictionary<string, BitmapImage> assetImages, List<(KeyChord, string, int?, int)> chords)
    {
        // One builder per element kind. An unknown kind throws, which ends Load with the elements
        // built so far already placed.
        switch (element)
        {
            case BackgroundElement background:
                BuildBackground(background, assetImages);
                break;
            case StaticImageElement staticImage:
                BuildStaticImage(staticImage, assetImages);
                break;
            case GlassOverlayElement glassOverlay:
                BuildGlassOverlay(glassOverlay, assetImages);
                break;
            case TextLabelElement textLabel:
                BuildTextLabel(textLabel);
                break;
            case LampElement lamp:
                BuildLamp(lamp, assetImages);
                break;
            case ButtonElement button:
                BuildButton(button, assetImages, chords);
                break;
            case ReelWindowElement reel:
                BuildReelWindow(reel);
                break;
            case VfdDisplayElement vfd:
                BuildVfdDisplay(vfd);
                break;
            case LedDisplayElement led:
                BuildLedDisplay(led);
                break;
            case MoneyReadoutElement money:
                BuildMoneyReadout(money);
                break;
            case PayoutChuteElement chute:
                BuildPayoutChute(chute);
                break;
            case WinPlanElement winPlan:
                BuildWinPlan(winPlan);
                break;
            case VideoDisplayElement video:
                BuildVideoDisplay(video);
                break;
            default:
                throw new NotSupportedException(
                    $"This build cannot render a '{element.GetType().Name}'.");
        }
    }

    // --- panels and images ------------------------------------------------

    private void BuildBackground(BackgroundElement element, IReadOnlyDictionary<string, BitmapImage> assetImages)
    {
        // Not hit-testable, so presses fall through to whatever lies behind the panel.
        var panel = new Grid
        {
            // Left null when the colour does not resolve.
            Background = LayoutBrushes.ResolveOrNull(element.Colour),
            IsHitTestVisible = false,
        };
        // The image is layered over the colour only when a path is given and that asset is loaded;
        // otherwise the panel is colour alone.
        if (element.Image is { Length: > 0 } path && assetImages.TryGetValue(path, out var image))
        {
            panel.Children.Add(new Image { Source = image, Stretch = ToStretch(element.Fit) });
        }
        Place(element, panel);
    }

    private void BuildStaticImage(StaticImageElement element, IReadOnlyDictionary<string, BitmapImage> assetImages)
    {
        // With no usable image nothing is placed, so the element's id has no entry in _placed and
        // Editor previews of it do nothing.
        if (element.Image is not { Length: > 0 } path || !assetImages.TryGetValue(path, out var image))
        {
            return;
        }
        var visual = new Image { Source = image, Stretch = ToStretch(element.Fit), IsHitTestVisible = false };
        Place(element, visual);
    }

    private void BuildGlassOverlay(GlassOverlayElement element, IReadOnlyDictionary<string, BitmapImage> assetImages)
    {
        if (element.Image is not { Length: > 0 } path || !assetImages.TryGetValue(path, out var image))
        {
            return;
        }
        // The overlay's transparency comes from the element's EffectiveOpacity rather than from
        // the artwork.
        var visual = new Image { Source = image, Stretch = ToStretch(element.Fit), IsHitTestVisible = false, Opacity = element.EffectiveOpacity };
        Place(element, visual);
    }

    private void BuildTextLabel(TextLabelElement element)
    {
        var text = new TextBlock
        {
            Text = element.Text,
            FontSize = element.FontSize,
            FontWeight = Weight(element.Weight),
            Foreground = LayoutBrushes.Resolve(element.Colour, "CabinetTextBrush"),
            TextAlignment = Alignment(element.Align),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = Vertical(element.VerticalAlign),
            TextWrapping = element.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        // Spacing and family are only set when the layout gives them, so an unset value keeps the
        // TextBlock defaults.
        if (element.CharacterSpacing != 0) text.CharacterSpacing = element.CharacterSpacing;
        if (element.FontFamily is { Length: > 0 } family) text.FontFamily = new FontFamily(family);

        var box = new Border
        {
            Background = LayoutBrushes.ResolveOrNull(element.BackgroundColour),
            BorderBrush = LayoutBrushes.ResolveOrNull(element.BorderColour),
            BorderThickness = new Thickness(element.BorderThickness),
            CornerRadius = new CornerRadius(element.CornerRadius),
            IsHitTestVisible = false,
            Child = text,
        };
        // A named label is announced by its name.
        if (element.Name is { Length: > 0 } name)
        {
            AutomationProperties.SetName(text, name);
        }

        Place(element, box);
    }

    // --- lamps ------------------------------------------------------------

    private void BuildLamp(LampElement element, IReadOnlyDictionary<string, BitmapImage> assetImages)
    {
        // Each of the four colours falls back to a named theme resource when the layout's colour
        // is absent.
        var on = LayoutBrushes.ResolveColour(element.OnColour, "LampOnBrush");
        var off = LayoutBrushes.ResolveColour(element.OffColour, "LampOffBrush");
        var onText = LayoutBrushes.ResolveColour(element.OnTextColour, "LampOnTextBrush");
        var offText = LayoutBrushes.ResolveColour(element.OffTextColour, "CabinetTextMutedBrush");
        var tint = new LampTint(on, off, onText, offText);

        // Backlit artwork keeps its aspect ratio inside a bordered panel; other artwork is
        // stretched to fill the lamp's frame.
        var backlight = element.Backlit ? Microsoft.UI.Xaml.Media.Stretch.Uniform : Microsoft.UI.Xaml.Media.Stretch.Fill;
        var darkSprite = Artwork(element.Image, assetImages, backlight);
        var litSprite = Artwork(element.LitImage, assetImages, backlight);
        // Both sprites give a stack that cross-fades; a single sprite is used alone; no sprites
        // gives null.
        var sprites = StackedArtwork(darkSprite, litSprite);

        // Artwork with backlighting sits inside a panel as its legend; artwork without
        // backlighting is the lamp itself; with no artwork a round lamp is an ellipse and any
        // other shape is a captioned panel.
        var visual = sprites is not null
            ? (element.Backlit ? BuildLampPanel(element, tint, sprites) : sprites)
            : element.Shape == LampShape.Round
                ? BuildBulb(element, tint)
                : BuildLampPanel(element, tint, null);

        // With a caption "Hold" and lamp name "L4" the tooltip reads "Hold lamp (L4)"; with no
        // caption it is just the lamp name.
        ToolTipService.SetToolTip(visual, element.Caption is { Length: > 0 } caption
            ? caption + " lamp (" + element.Lamp + ")"
            : element.Lamp);
        Place(element, visual);

        // The glow lives on its own overlay. A lamp's own size and shape decides the halo;
        // the maintainer's bloom settings decide how strong it is.
        var glow = CabinetGlow.Attach(GlowOverlay, element.X, element.Y, element.Width, element.Height,
            LayoutBrushes.ResolveColour(element.GlowColour ?? element.OnColour, "LampOnBrush"),
            element.BloomRadius ?? DefaultBloomRadius(element), element.HaloOpacity ?? 0.3,
            BloomCornerRadius(element));
        // Registering the glow lets PreviewBounds move it together with the lamp.
        AttachGlow(element.Id, glow);
        // The legend is kept only for backlit lamps, whose artwork fades up with brightness. The
        // lit sprite is kept whenever one exists, so it can cross-fade over the dark one.
        _lamps.Add((element.Board, new LampVisual(element.Lamp, tint, glow, element.Backlit ? sprites : null, litSprite)));
    }

    /// <summary>
    /// Does nothing when there is no glow or the id was never placed.
    /// </summary>
    private void AttachGlow(string id, CabinetGlow? glow)
    {
        if (glow is not null && _placed.TryGetValue(id, out var placed))
        {
            placed.Glow = glow;
        }
    }

    /// <summary>
    /// Null when the path is empty or the asset is not loaded; a returned sprite is never
    /// hit-testable, so presses go to the face beneath it.
    /// </summary>
    private static Image? Artwork(string? path, IReadOnlyDictionary<string, BitmapImage> assetImages,
        Microsoft.UI.Xaml.Media.Stretch stretch = Microsoft.UI.Xaml.Media.Stretch.Fill) =>
        path is { Length: > 0 } && assetImages.TryGetValue(path, out var image)
            ? new Image { Source = image, Stretch = stretch, IsHitTestVisible = false }
            : null;

    /// <summary>
    /// Layers a lit sprite over its dark one; what the lamp's <see cref="LampTint"/> shows
    /// then decides which is on.
    /// </summary>
    private static FrameworkElement? StackedArtwork(Image? dark, Image? lit)
    {
        // With only one sprite there is nothing to cross-fade, so it is returned as is. With both,
        // the lit one sits on top starting invisible.
        if (dark is null || lit is null)
        {
            return dark ?? lit;
        }
        lit.Opacity = 0;
        var stack = new Grid { IsHitTestVisible = false };
        stack.Children.Add(dark);
        stack.Children.Add(lit);
        return stack;
    }

    /// <summary>
    /// A photographed lamp is already lit in the picture, so it has no glow to add — a
    /// glow drawn over it would sit ON the artwork.
    /// </summary>
    private static double DefaultBloomRadius(LampElement element) =>
        element.LitImage is { Length: > 0 } ? 0 : element.Shape == LampShape.Round ? 8 : 14;

    /// <summary>The halo follows the lamp's own shape, so a round lamp glows round.</summary>
    private static double BloomCornerRadius(LampElement element) =>
        element.Shape == LampShape.Round ? Math.Min(element.Width, element.Height) / 2 : element.CornerRadius;

    /// <summary>
    /// A border thickness of 0 becomes 1 and a font size of 0 becomes 15, so an unset value still
    /// draws a visible edge and caption.
    /// </summary>
    private static Border BuildLampPanel(LampElement element, LampTint tint, FrameworkElement? legend)
    {
        if (legend is not null)
        {
            // The dark artwork carries its own face legend; the lamp's caption is its hover
            // name then, not drawn a second time.
            legend.Margin = new Thickness(3);
            legend.Opacity = DarkLegendOpacity;
        }

        // The fill is the lamp's dark face at rest — it is the whole face when there is no
        // artwork.
        var panel = new Border
        {
            Background = tint.Fill,
            BorderBrush = LayoutBrushes.Resolve(element.BorderColour, "CabinetBorderBrush"),
            BorderThickness = new Thickness(element.BorderThickness == 0 ? 1 : element.BorderThickness),
            CornerRadius = new CornerRadius(element.CornerRadius),
            Child = legend ?? (element.Caption is { Length: > 0 } caption
                ? new TextBlock
                {
                    Text = caption,
                    FontSize = element.FontSize == 0 ? 15 : element.FontSize,
                    FontWeight = FontWeights.Bold,
                    Foreground = tint.LegendFill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                }
                : null),
        };
        return panel;
    }

    /// <summary>
    /// As with the panel, a zero border thickness is drawn as 1.
    /// </summary>
    private static Ellipse BuildBulb(LampElement element, LampTint tint) => new()
    {
        Fill = tint.Fill,
        Stroke = LayoutBrushes.Resolve(element.BorderColour, "CabinetBorderBrush"),
        StrokeThickness = element.BorderThickness == 0 ? 1 : element.BorderThickness,
    };

    /// <summary>Aligns every lamp on every board to its current drive and owner state.</summary>
    private void ApplyLampStates(CabinetSnapshot snapshot)
    {
        // A lamp counts as lit only when its board's named lamps hold its name with true; a board
        // absent from the snapshot or a missing name leaves it dark. Glow brightness is tint
        // brightness times bloom strength, so full brightness at strength 0.5 gives 0.5. A
        // legend's opacity runs from 0.35 dark to 1 lit; at brightness 0.5 it is 0.675.
        foreach (var (board, lamp) in _lamps)
        {
            var named = NamedLampsFor(snapshot, board);
            lamp.Tint.Apply(named is not null && named.TryGetValue(lamp.Lamp, out var lit) && lit);
            lamp.Glow?.SetBrightness(lamp.Tint.Brightness * _lampBloomStrength);
            if (lamp.Legend is not null)
            {
                lamp.Legend.Opacity = DarkLegendOpacity + (1 - DarkLegendOpacity) * lamp.Tint.Brightness;
            }
            if (lamp.LitSprite is not null)
            {
                lamp.LitSprite.Opacity = lamp.Tint.Brightness;
            }
        }

        // A backlit reel's light is the lamp driving it on its own board.
        foreach (var (board, lampName, tint) in _reelBacklights)
        {
            var named = NamedLampsFor(snapshot, board);
            tint.Apply(named is not null && named.TryGetValue(lampName, out var lit) && lit);
        }

        // A button's own lamp, where it declared one, is lit the same way.
        foreach (var button in _buttons)
        {
            if (button.Tint is null)
            {
                continue;
            }
            var named = NamedLampsFor(snapshot, button.Element.Board);
            var aliases = LampAliasesFor(snapshot, button.Element.Board);
            var declared = button.Element.Lamp;
            // With aliases for the board the alias table decides; without them the declared name
            // is looked up directly. A button with no declared lamp, or a board with no named
            // lamps, stays dark.
            var lit = declared is { Length: > 0 } && named is not null &&
                (aliases?.IsLit(named, declared) ?? (named.TryGetValue(declared, out var direct) && direct));
            button.Tint.Apply(lit);
            button.Glow?.SetBrightness(button.Tint.Brightness * _lampBloomStrength);
            if (button.LitSprite is not null)
            {
                button.LitSprite.Opacity = button.Tint.Brightness;
            }
        }
    }

    /// <summary>The driven board reads this snapshot's own columns; every other board reads its <see cref="BoardSnapshot"/>, so a vertical slice's outputs appear the moment its harness does.</summary>
    private IReadOnlyDictionary<string, bool>? NamedLampsFor(CabinetSnapshot snapshot, int board)
    {
        if (board == _drivenBoard) return snapshot.NamedLamps;
        foreach (var candidate in snapshot.Boards)
        {
            if (candidate.Board == board) return candidate.NamedLamps;
        }
        return null;
    }

    /// <summary>
    /// Same lookup as NamedLampsFor. A board absent from the snapshot gives null, which sends
    /// buttons to the direct name lookup.
    /// </summary>
    private CabinetLampAliases? LampAliasesFor(CabinetSnapshot snapshot, int board)
    {
        if (board == _drivenBoard) return snapshot.LampAliases;
        foreach (var candidate in snapshot.Boards)
        {
            if (candidate.Board == board) return candidate.LampAliases;
        }
        return null;
    }

    // --- controls ---------------------------------------------------------

    private void BuildButton(
        ButtonElement element, IReadOnlyDictionary<string, BitmapImage> assetImages,
        List<(KeyChord, string, int?, int)> chords)
    {
        // A button's artwork is two sprites the way a lamp's is: its dark face and
        // its lit one, stacked so the button's own lamp decides which shows.
        var litSprite = Artwork(element.LitImage, assetImages, Microsoft.UI.Xaml.Media.Stretch.Fill);
        // Both sprites are stretched to fill, so the face matches the element's frame exactly.
        var sprites = StackedArtwork(Artwork(element.Image, assetImages, Microsoft.UI.Xaml.Media.Stretch.Fill), litSprite);

        // Only a button that names a lamp gets a tint, a glow and lit/dim behaviour; any other
        // keeps a fixed dim face.
        LampTint? tint = null;
        if (element.Lamp is { Length: > 0 })
        {
            tint = new LampTint(
                LayoutBrushes.ResolveColour(element.LitColour, "LampOnBrush"),
                LayoutBrushes.ResolveColour(element.DimColour, "CabinetSurfaceRaisedBrush"),
                LayoutBrushes.ResolveColour(element.LitTextColour, "LampOnTextBrush"),
                LayoutBrushes.ResolveColour(element.TextColour, "CabinetTextBrush"));
        }

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The caption is semibold and the sub-caption regular, stacked in that order and centred
        // on the face.
        if (element.Caption is { Length: > 0 } caption)
        {
            stack.Children.Add(ButtonLine(caption, element, tint, semiBold: true));
        }
        if (element.SubCaption is { Length: > 0 } subCaption)
        {
            stack.Children.Add(ButtonLine(subCaption, element, tint, semiBold: false));
        }

        // Artwork stands ON the face: the legend rides over it, and the border is dropped.
        FrameworkElement body = sprites is not null ? new Grid { Children = { sprites, stack } } : stack;
        var face = new Border
        {
            // An artworked face is the sprite; otherwise the lamp's dark tint, or the
            // button's dim colour when it drives no lamp.
            Background = sprites is not null
                ? new SolidColorBrush(Colors.Transparent)
                : tint?.Fill ?? LayoutBrushes.Resolve(element.DimColour, "CabinetSurfaceRaisedBrush"),
            BorderBrush = LayoutBrushes.Resolve(element.BorderColour, "CabinetBorderBrush"),
            BorderThickness = new Thickness(sprites is null ? 1 : 0),
            CornerRadius = new CornerRadius(element.CornerRadius == 0 ? 6 : element.CornerRadius),
            Child = body,
        };
        // A screen reader gets the element's name, else its caption, else its input name.
        AutomationProperties.SetName(face, element.Name ?? element.Caption ?? element.Input);
        // Input is attached to the whole face, so the entire button area reacts to a press.
        AttachButtonInput(face, element);
        Place(element, face);

        // A button with a lamp of its own glows around itself, the same diffuse light a
        // lamp throws; one with no lamp has no glow.
        var glow = tint is null ? null : CabinetGlow.Attach(GlowOverlay, element.X, element.Y, element.Width, element.Height,
            LayoutBrushes.ResolveColour(element.GlowColour ?? element.LitColour, "LampOnBrush"),
            element.BloomRadius ?? (element.LitImage is { Length: > 0 } ? 0 : 14),
            element.HaloOpacity ?? 0.3,
            element.CornerRadius == 0 ? 6 : element.CornerRadius);
        AttachGlow(element.Id, glow);
        _buttons.Add(new ButtonVisual(element, tint, glow, litSprite));

        // Only buttons that declare a key produce a binding. The coin channel rides along so a key
        // can drop a coin as a press would.
        if (element.Key is { } key)
        {
            chords.Add((key, element.Input, element.CoinChannel, element.Board));
        }
    }

    /// <summary>
    /// A font size of 0 becomes 14. A lamped button's text follows its tint's legend colour;
    /// otherwise it uses the text colour.
    /// </summary>
    private static TextBlock ButtonLine(string text, ButtonElement element, LampTint? tint, bool semiBold) =>
        new()
        {
            Text = text,
            FontSize = element.FontSize == 0 ? 14 : element.FontSize,
            FontWeight = semiBold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = tint?.LegendFill ?? LayoutBrushes.Resolve(element.TextColour, "CabinetTextBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };

    /// <summary>
    /// Three outcomes: a coin button raises CoinInserted, a button with an empty input name does
    /// nothing, and any other button reports held and released states.
    /// </summary>
    private void AttachButtonInput(UIElement host, ButtonElement element)
    {
        if (element.CoinChannel is { } channel)
        {
            // A coin acceptor is an action, not a held input: its opto channel changes
            // when a coin actually lands, so a press injects the pulse instead.
            host.PointerPressed += (_, e) =>
            {
                // The coin press does not check which mouse button is down and does not capture,
                // so every press drops exactly one coin.
                CoinInserted?.Invoke(this, new CabinetCoinEventArgs((byte)channel, element.Board));
                e.Handled = true;
            };
            return;
        }

        if (element.Input.Length == 0)
        {
            return; // a decorative button: it drives no input
        }

        // Per-button state captured by the handlers below. It stops a second press from reporting
        // again and makes sure a release is reported once.
        bool held = false;
        host.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed || held)
            {
                return;
            }
            // The press is reported only when capture succeeds, so every reported press can be
            // paired with a release from the handlers below.
            held = host.CapturePointer(e.Pointer);
            if (held)
            {
                InputChanged?.Invoke(this, new CabinetInputEventArgs(element.Input, true, element.Board));
            }
            e.Handled = true;
        };
        // Shared by release, cancel and capture loss. Whichever fires first reports the release; a
        // later one finds held false and returns, so a release followed by capture loss does not
        // report twice.
        void release(object? _, PointerRoutedEventArgs pointer)
        {
            if (!held)
            {
                return;
            }
            held = false;
            host.ReleasePointerCapture(pointer.Pointer);
            InputChanged?.Invoke(this, new CabinetInputEventArgs(element.Input, false, element.Board));
            pointer.Handled = true;
        }
        host.PointerReleased += release;
        host.PointerCanceled += release;
        host.PointerCaptureLost += release; // something else took the mouse away
    }

    // --- displays ---------------------------------------------------------

    private void BuildVfdDisplay(VfdDisplayElement element)
    {
        // The display starts as Cells blank characters; a negative cell count becomes zero blanks.
        var (content, visual) = BuildDisplayVisual(
            new string(' ', Math.Max(0, element.Cells)),
            element.FontFamily,
            element.FontSize,
            FontWeights.SemiBold,
            element.CharacterSpacing,
            LayoutBrushes.Resolve(element.GlowColour, "VfdGlowBrush"),
            TextWrapping.NoWrap);
        // The name is what a screen reader announces for the readout.
        AutomationProperties.SetName(visual.Text, element.Name ?? "Cabinet readout");

        var face = new Border
        {
            // The characters read through a glass window.
            CornerRadius = new CornerRadius(element.CornerRadius),
            Background = LayoutBrushes.Resolve(element.GlassColour, "VfdGlassBrush"),
            BorderBrush = LayoutBrushes.Resolve(element.BorderColour, "VfdBorderBrush"),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Child = content,
        };
        Place(element, face);
        _vfdDisplays.Add((element, visual));
    }

    private void BuildLedDisplay(LedDisplayElement element)
    {
        // An LED display starts on its placeholder, the same text it falls back to when a readout
        // carries no trailing amount.
        var (content, visual) = BuildDisplayVisual(
            element.Placeholder,
            element.FontFamily,
            element.FontSize,
            FontWeights.Bold,
            element.CharacterSpacing,
            LayoutBrushes.Resolve(element.GlowColour, "LedGlowBrush"),
            TextWrapping.NoWrap);
        AutomationProperties.SetName(visual.Text, element.Name ?? "Cabinet amount display");

        var face = new Border
        {
            CornerRadius = new CornerRadius(element.CornerRadius),
            Background = LayoutBrushes.Resolve(element.GlassColour, "LedGlassBrush"),
            BorderBrush = LayoutBrushes.Resolve(element.BorderColour, "VfdBorderBrush"),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Child = content,
        };
        Place(element, face);
        _ledDisplays.Add((element, visual));
    }

    /// <summary>
    /// Builds the sharp text plus three scaled copies behind it for the glow. Each copy starts at
    /// opacity 0 with its target opacity recorded, and SetGlowStrength then applies the current
    /// strength. With no font family given, Cascadia Mono is used.
    /// </summary>
    private (Grid Content, DisplayVisual Visual) BuildDisplayVisual(
        string value,
        string? fontFamily,
        double fontSize,
        FontWeight fontWeight,
        int characterSpacing,
        Microsoft.UI.Xaml.Media.Brush colour,
        TextWrapping wrapping)
    {
        TextBlock Text(double scale) => new()
        {
            Text = value,
            FontFamily = new FontFamily(fontFamily ?? "Cascadia Mono"),
            FontSize = fontSize,
            FontWeight = fontWeight,
            CharacterSpacing = characterSpacing,
            Foreground = colour,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = wrapping,
            IsHitTestVisible = false,
            // A render transform with a centre origin scales the text around its own centre.
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale },
        };

        var content = new Grid();
        var glowLayers = new List<(TextBlock, double)>();
        // Each larger copy is fainter, so the halo thins out away from the characters.
        foreach (var (scale, opacity) in new (double, double)[]
        {
            (1.04, 0.32),
            (1.10, 0.16),
            (1.18, 0.07),
        })
        {
            var glow = Text(scale);
            glow.Opacity = 0;
            content.Children.Add(glow);
            glowLayers.Add((glow, opacity));
        }

        // Added last, so the sharp text draws above every glow copy.
        var text = Text(1);
        content.Children.Add(text);

        var visual = new DisplayVisual(text, glowLayers);
        visual.SetGlowStrength(_displayGlowStrength);
        return (content, visual);
    }

    // --- video ------------------------------------------------------------

    private void BuildVideoDisplay(VideoDisplayElement element)
    {
        // Video screens are placed like any element and then fed frames by card index on every
        // update.
        var visual = new VideoScreenVisual(element);
        Place(element, visual);
        _videoScreens.Add(visual);
    }

    private void UpdateVideoScreens(CabinetSnapshot snapshot)
    {
        foreach (var screen in _videoScreens)
        {
            // The driven board's screen reads this snapshot's own frames; every other
            // board's reads its BoardSnapshot, so a harness's video cards appear the
            // moment that harness does.
            IReadOnlyList<CalypsoFrame> frames = screen.Board == _drivenBoard
                ? snapshot.Video
                : BoardState(screen.Board)?.Video ?? Array.Empty<CalypsoFrame>();
            // A card index outside the board's frame list leaves the screen showing whatever it
            // last drew.
            if (screen.Card >= 0 && screen.Card < frames.Count)
            {
                screen.SetFrame(frames[screen.Card]);
            }
        }
    }

    private void UpdateDisplays(CabinetSnapshot snapshot)
    {
        // A null readout leaves the display as it was; otherwise Cells characters starting at
        // CellOffset are cut from the board's text.
        foreach (var (element, visual) in _vfdDisplays)
        {
            // The driven board's own readout is the snapshot's; every other board — a
            // vertical slice's — is its BoardSnapshot's, so its display follows that
            // harness the moment it drives one (and stays blank until then).
            if (ReadoutFor(snapshot, element.Board) is { } text)
            {
                visual.SetText(DisplayDecoder.SliceCells(text, element.CellOffset, element.Cells));
            }
        }

        foreach (var (element, visual) in _ledDisplays)
        {
            // Digits the machine drives come first; otherwise the amount that ends the readout.
            if (LedDigitsFor(snapshot, element.Board) is { } digits)
            {
                visual.SetText(element.Slice(digits));
            }
            else if (ReadoutFor(snapshot, element.Board) is { } text)
            {
                // For a readout "CREDIT 12.50  " the amount is "12.50"; a readout ending in
                // letters yields an empty amount, and the placeholder is shown.
                var amount = TrailingAmount(text);
                visual.SetText(amount.Length == 0 ? element.Placeholder : amount);
            }
        }
    }

    private void BuildMoneyReadout(MoneyReadoutElement element)
    {
        // Starts on dashes, so a readout shows no money until the board's stats say the amounts
        // are known.
        var text = new TextBlock
        {
            Text = MoneyDashes,
            FontSize = element.FontSize,
            Foreground = LayoutBrushes.Resolve(element.Colour, "CabinetTextBrush"),
            TextAlignment = Alignment(element.Align),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (element.FontFamily is { Length: > 0 } family) text.FontFamily = new FontFamily(family);
        var box = new Border
        {
            Background = LayoutBrushes.ResolveOrNull(element.BackgroundColour),
            BorderBrush = LayoutBrushes.ResolveOrNull(element.BorderColour),
            BorderThickness = new Thickness(element.BorderThickness),
            CornerRadius = new CornerRadius(element.CornerRadius),
            IsHitTestVisible = false,
            Child = text,
        };
        // An unnamed readout is announced by its kind's own caption.
        AutomationProperties.SetName(text, element.Name ?? Dalvidex.Editing.ElementDescription.Kind(element));
        Place(element, box);
        _moneyReadouts.Add((element, text));
    }

    private void UpdateMoneyReadouts(CabinetSnapshot snapshot)
    {
        foreach (var (element, text) in _moneyReadouts)
        {
            // The element's Source picks bank pence or credit pence from the same stats.
            var stats = StatsFor(snapshot, element.Board);
            // Until the ROM has been seen printing a coherent amount it says so with
            // dashes rather than showing money that nobody actually played.
            var value = stats is null || !stats.MoneyWordsKnown
                ? MoneyDashes
                : Pounds(element.Source == MoneyReadoutSource.Bank ? stats.BankPence : stats.CreditPence);
            // Only written when the text changes.
            if (!string.Equals(text.Text, value, StringComparison.Ordinal))
            {
                text.Text = value;
            }
        }
    }

    /// <summary>
    /// The driven board reads the snapshot's stats; any other board reads its BoardSnapshot's, or
    /// null when the board is absent.
    /// </summary>
    private CabinetAccountingSnapshot? StatsFor(CabinetSnapshot snapshot, int board) =>
        board == _drivenBoard ? snapshot.Stats : BoardState(board)?.Stats;

    /// <summary>
    /// Whole pounds, then the pence as two digits: 1234 gives "£12.34" and 5 gives "£0.05".
    /// </summary>
    private static string Pounds(int pence) =>
        $"£{pence / 100}.{Math.Abs(pence % 100):00}";

    /// <summary>
    /// Whether the named board has shown a coherent credit amount to copy. Only a board
    /// whose stats say otherwise answers false; with no snapshot or no stats the answer is true.
    /// </summary>
    internal bool MoneyWordsKnown(int board)
    {
        var snapshot = _lastSnapshot;
        // Comparing with false means missing stats count as known; only stats explicitly saying
        // false give false.
        return snapshot is null || StatsFor(snapshot, board)?.MoneyWordsKnown != false;
    }

    /// <summary>The driven board reads this snapshot's own digits; another board reads its own <see cref="BoardSnapshot.LedDigits"/>.</summary>
    private IReadOnlyList<string>? LedDigitsFor(CabinetSnapshot snapshot, int board)
    {
        if (board == _drivenBoard) return snapshot.LedDigits;
        foreach (var candidate in snapshot.Boards)
        {
            if (candidate.Board == board) return candidate.LedDigits;
        }
        return null;
    }

    /// <summary>
    /// The driven board's text is the snapshot's VFD text; any other board's comes from its
    /// BoardSnapshot, and a board absent from the snapshot gives null.
    /// </summary>
    private string? ReadoutFor(CabinetSnapshot snapshot, int board)
    {
        if (board == _drivenBoard) return snapshot.VfdText;
        foreach (var candidate in snapshot.Boards)
        {
            if (candidate.Board == board) return candidate.VfdText;
        }
        return null;
    }

    /// <summary>
    /// The run of digits and points that ends the readout, trailing blanks ignored.
    /// </summary>
    private static string TrailingAmount(string readout)
    {
        // Trailing blanks are trimmed, then the scan walks back over digits and points. "BANK 3.20
        // " trims to "BANK 3.20", stops at the space and returns "3.20"; an empty readout returns
        // an empty string.
        string text = readout.TrimEnd();
        int end = text.Length;
        while (end > 0 && (char.IsDigit(text[end - 1]) || text[end - 1] == '.')) end--;
        return text[end..];
    }

    // --- chute and win plan ------------------------------------------------

    private void BuildPayoutChute(PayoutChuteElement element)
    {
        // Every chute is placed and ticked each frame, but only a chute on the driven board is fed
        // dispensed-coin counts.
        var visual = new PayoutChuteVisual(element);
        Place(element, visual);
        _allPayoutChutes.Add(visual);
        if (!IsDriven(element)) return;
        _payoutChutes.Add(visual);
    }

    /// <summary>Dev hook: show what <paramref name="coins"/> would look like in the
    /// hopper's tray, without waiting for a payout.</summary>
    internal void PreviewPayout(string elementId, int coins)
        => FindPayoutChute(elementId)?.PreviewDrop(coins);

    /// <summary>
    /// An unknown id, or an id that names something other than a chute, does nothing.
    /// </summary>
    internal void ClearPayout(string elementId)
        => FindPayoutChute(elementId)?.ClearHeap();

    private PayoutChuteVisual? FindPayoutChute(string elementId)
    {
        if (!_placed.TryGetValue(elementId, out var placed)) return null;
        return placed.Visual as PayoutChuteVisual;
    }

    /// <summary>
    /// A win plan, drawn from its board's reel catalogue and the symbol art.
    /// </summary>
    private void BuildWinPlan(WinPlanElement element)
    {
        // A board with no catalogue passes null. The win plan gets the shared symbol images only,
        // not the per-strip themes.
        Place(element, new WinPlanVisual(
            element,
            _reelCatalogs.GetValueOrDefault(element.Board),
            _symbolImages));
    }

    // --- reels ------------------------------------------------------------

    private void BuildReelWindow(ReelWindowElement element)
    {
        if (element.VisibleRows != 3)
        {
            // A window always paints three rows; a fractional aperture is symbolsInView.
            // A layout asking for other rows fails here, loudly, rather than being
            // silently played at 3.
            throw new NotSupportedException(
                $"A reel window's visibleRows is fixed at 3; the layout asks for {element.VisibleRows}. " +
                "Fractional apertures are symbolsInView.");
        }

        if (_reels.ContainsKey((element.Board, element.ReelIndex)))
        {
            // Two windows claiming one ROM reel would put the machine in both frames at
            // once — a layout saying so is wrong.
            throw new InvalidOperationException(
                $"The layout declares more than one window for ROM reel {element.ReelIndex} " +
                $"on board {element.Board}.");
        }

        // The viewport host is what gets placed, so it takes the element's size and position on
        // the canvas.
        var visual = BuildReelViewport(element);
        Place(element, visual.ViewportHost);

        // The maintainer readout: the raw step and whether the reel is homed,
        // positioned under the window rather than over it.
        TextBlock? position = null, homed = null;
        // Diagnostic captions go straight onto LayoutCanvas 4 and 20 units below the window. They
        // are not recorded in _placed, so PreviewBounds does not move them.
        if (element.ShowDiagnostics)
        {
            position = ReelCaption(element, 4, "step --");
            homed = ReelCaption(element, 20, "not homed");
        }

        // Paints a rest frame before any telemetry, so the window is not empty until the first
        // snapshot.
        PaintParkedBand(element, visual);
        _reels.Add((element.Board, element.ReelIndex), new ReelWindowVisual(element.ReelIndex, visual, position, homed));
        // Every reel window gets a settle effect, whether or not the bounce is switched on.
        _settleEffects[(element.Board, element.ReelIndex)] = new ReelSettleEffect();
    }

    /// <summary>
    /// Paints the rest frame a freshly built window shows until the emulation catches
    /// up: the strip's first symbols, straight off its catalogue. The snapshot
    /// overwrites this as soon as it arrives.
    /// </summary>
    private void PaintParkedBand(ReelWindowElement element, ReelVisual visual)
    {
        // Stops without painting when the board has no catalogue, the reel is not in it, or its
        // strip is empty.
        if (!_reelCatalogs.TryGetValue(element.Board, out var catalog)
            || !catalog.TryGetReel(element.ReelIndex, out var reel)
            || reel is null || reel.Symbols.Count == 0)
        {
            return;
        }

        // Cells wrap around the strip: with 3 symbols and 5 cells, cells show symbols 0, 1, 2, 0,
        // 1.
        int count = reel.Symbols.Count;
        for (int cell = 0; cell < visual.Images.Length; cell++)
        {
            var name = reel.Symbols[cell % count];
            var symbol = catalog.GetSymbol(element.ReelIndex, name);
            visual.Images[cell].Source = SymbolImage(catalog, element.ReelIndex, symbol);
            AutomationProperties.SetName(visual.Images[cell], DisplaySymbolName(symbol.Name) + " symbol");
            // Records what each cell shows so FeedReelWindow only swaps images for cells whose
            // symbol changed.
            visual.RenderedSymbols[cell] = name;
        }
    }

    /// <summary>
    /// A symbol's art: the per-machine theme art when the manifest names one for THIS
    /// strip binding, else the shared set every reel reads.
    /// </summary>
    private BitmapImage? SymbolImage(ReelStripCatalog catalog, int romReelIndex, ReelSymbolDefinition symbol) =>
        _symbolThemes.GetValueOrDefault(catalog.SymbolKey(romReelIndex, symbol.Name))
        ?? _symbolImages.GetValueOrDefault(symbol.Asset);

    /// <summary>
    /// Nesting from outside in: host grid, framed border, clipped grid holding the scrolling strip,
    /// then row highlights, then the payline overlay. Children are drawn in the order added, so the
    /// payline draws over the highlights and the highlights over the symbols.
    /// </summary>
    private ReelVisual BuildReelViewport(ReelWindowElement element)
    {
        var windowBrush = LayoutBrushes.Resolve(element.WindowColour, "ReelWindowBrush");

        // The host fills the element's own frame; the framed window is centred in it.
        var viewportHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        var clip = new RectangleGeometry();
        var clipHost = new Grid
        {
            Background = windowBrush,
            Clip = clip,
        };
        var reelStrip = new StackPanel();
        var strip = new TranslateTransform();
        reelStrip.RenderTransform = strip;

        // symbolsInView drives the cell count.
        double symbolsInView = element.SymbolsInViewOrDefault;
        // The number of cells painted comes from ReelWindowFit for the requested symbols in view.
        int cellCount = ReelWindowFit.CellCount(symbolsInView);

        var images = new Image[cellCount];
        var borders = new Border[cellCount];
        for (int cell = 0; cell < cellCount; cell++)
        {
            images[cell] = new Image
            {
                Stretch = ToStretch(element.SymbolFit),
            };
            borders[cell] = new Border
            {
                Background = windowBrush,
                BorderBrush = LayoutBrushes.FromResource("CabinetBorderBrush"),
                // The bottom edge only, so the cells are divided by a single line.
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = images[cell],
            };
            reelStrip.Children.Add(borders[cell]);
        }

        // The payline row: always present, with a border only when the layout shows a payline.
        var paylineOverlay = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderBrush = LayoutBrushes.Resolve(element.PaylineColour, "CabinetAccentBrush"),
            BorderThickness = new Thickness(element.ShowPayline ? 3 : 0),
            IsHitTestVisible = false,
        };

        // The row lamps light the reel window from behind, inside the clipping grid so the
        // highlight stays inside the aperture.
        clipHost.Children.Add(reelStrip);
        // Added after the strip and before the payline, so highlights sit over the symbols but
        // under the payline border.
        var rowBacklights = BuildRowBacklights(element, clipHost);

        // The frame outlines the whole window.
        clipHost.Children.Add(paylineOverlay);
        var frame = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(element.CornerRadius),
            BorderBrush = LayoutBrushes.Resolve(element.FrameColour, "ReelFrameEdgeBrush"),
            BorderThickness = new Thickness(2),
            Child = clipHost,
        };
        viewportHost.Children.Add(frame);

        // The window's pixel size is only known once laid out, so the clip and cell sizes are set
        // in the SizeChanged handler.
        viewportHost.SizeChanged += OnReelViewportSizeChanged;
        // The peek is attached to the framed window, so dragging anywhere inside the frame turns
        // the reel view.
        AttachReelPeek(frame, element.Board, element.ReelIndex);

        // The clip is resized on SizeChanged; the real pixel size is unknown at build.
        var visual = new ReelVisual(viewportHost, frame, clipHost, clip, reelStrip, strip, borders, images, paylineOverlay, symbolsInView, rowBacklights)
        {
            SymbolOffset = element.SymbolOffset,
        };
        // Registered so OnReelViewportSizeChanged can find this visual and board from the grid
        // that raised the event.
        _reelViewports[viewportHost] = new ReelViewport(visual, element.Board);
        return visual;
    }

    private Border[]? BuildRowBacklights(ReelWindowElement element, Grid clipHost)
    {
        // Returns null when no row names a lamp. Otherwise the array always has three slots, with
        // null for a row that names no lamp.
        var lamps = new[] { element.TopRowLamp, element.MiddleRowLamp, element.BottomRowLamp };
        if (lamps.All(lamp => lamp is not { Length: > 0 }))
        {
            return null;
        }

        var highlights = new Border[3];
        for (int row = 0; row < lamps.Length; row++)
        {
            var lampName = lamps[row];
            if (lampName is not { Length: > 0 })
            {
                continue;
            }

            // The dark colour is the same RGB at zero alpha, so an unlit row highlight is fully
            // transparent.
            var tint = new LampTint(RowBacklightColour,
                Windows.UI.Color.FromArgb(0, RowBacklightColour.R, RowBacklightColour.G, RowBacklightColour.B),
                Colors.Transparent, Colors.Transparent);
            var highlight = new Border
            {
                Background = tint.Fill,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false,
                RenderTransform = new TranslateTransform(),
            };
            highlights[row] = highlight;
            clipHost.Children.Add(highlight);
            _reelBacklights.Add((element.Board, lampName, tint));
        }

        return highlights;
    }

    /// <summary>
    /// Each window's drag state lives in this closure: the last pointer Y and whether a drag holds
    /// capture.
    /// </summary>
    private void AttachReelPeek(UIElement host, int board, int reelIndex)
    {
        var peek = new ReelPeek();
        _peeks[(board, reelIndex)] = peek;
        double lastY = 0;
        bool dragging = false;

        host.PointerPressed += (_, e) =>
        {
            // While the Editor is active, this view must not spin the cabinet's reel.
            if (EditMode) return;
            if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed) return;
            // A peek that refuses to begin leaves the press unhandled, so it can still reach the
            // pan handlers.
            if (!peek.Begin()) return;
            lastY = e.GetCurrentPoint(host).Position.Y;
            // If capture fails the peek is ended at once, so it is not left begun with no drag to
            // end it.
            dragging = host.CapturePointer(e.Pointer);
            if (!dragging)
            {
                peek.End();
                return;
            }
            e.Handled = true;
        };
        host.PointerMoved += (_, e) =>
        {
            if (!dragging || !_reels.TryGetValue((board, reelIndex), out var reel)) return;
            double y = e.GetCurrentPoint(host).Position.Y;
            var geometry = ReelGeometry(board, reelIndex);
            // The pixel delta goes in with the cell height and reel geometry so the peek can turn
            // pixels into motor steps.
            peek.DragBy(y - lastY, reel.Visual.CellHeight, geometry.StepsPerSymbol, geometry.Divisor);
            lastY = y;
            // Repaints from the stored snapshot so the reel follows the pointer without waiting
            // for new telemetry.
            if (_lastSnapshot is not null) UpdateReels(_lastSnapshot);
            e.Handled = true;
        };
        void release(object? _, PointerRoutedEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            host.ReleasePointerCapture(e.Pointer);
            peek.End();
            e.Handled = true;
        }
        host.PointerReleased += release;
        host.PointerCanceled += release;
        host.PointerCaptureLost += release;
    }

    /// <summary>A board's reel geometry from its telemetry, or (1, 1) when the board reports no such reel.</summary>
    private (int StepsPerSymbol, int Divisor) ReelGeometry(int board, int reelIndex)
    {
        // The divisor is the steps in a full turn: a reel of 20 symbols at 4 steps each gives (4,
        // 80). An unknown reel gives (1, 1).
        var reels = board == _drivenBoard ? _lastSnapshot?.Reels : BoardState(board)?.Reels;
        foreach (var reel in reels ?? [])
        {
            if (reel.Index == reelIndex) return (reel.StepsPerSymbol, reel.SymbolCount * reel.StepsPerSymbol);
        }
        return (1, 1);
    }

    /// <summary>
    /// Captions take the window's width and are centred under it, at the given distance below its
    /// bottom edge.
    /// </summary>
    private TextBlock ReelCaption(ReelWindowElement element, double below, string text)
    {
        var caption = new TextBlock
        {
            Text = text,
            Width = element.Width,
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            Foreground = LayoutBrushes.FromResource("CabinetTextMutedBrush"),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(caption, element.X);
        Canvas.SetTop(caption, element.Y + element.Height + below);
        LayoutCanvas.Children.Add(caption);
        return caption;
    }

    private void OnReelViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Grid grid) return;
        if (!_reelViewports.TryGetValue(grid, out var viewport)) return;
        // Nothing more happens when Resize reports no change; after a change the strip is scrolled
        // back to 0.
        if (!viewport.Visual.Resize(e.NewSize.Width, e.NewSize.Height)) return;
        viewport.Visual.Scroll(0);
        // Re-render so symbols re-center after the cell size change.
        if (viewport.Board == _drivenBoard || BoardState(viewport.Board) is not null)
        {
            // Repaints only when the board has data in the stored snapshot, so the symbols
            // re-centre at the new cell size.
            if (_lastSnapshot is not null) UpdateReels(_lastSnapshot);
        }
    }

    private void UpdateReels(CabinetSnapshot snapshot)
    {
        // Telemetry for reels that have no window is dropped inside FeedReelWindow, so a layout
        // may show fewer reels than the machine drives.
        if (_reelLibrary is null)
        {
            return;
        }
        // The driven board's reels are the snapshot's own; every other board's come from
        // its BoardSnapshot, landing on the windows that board's layout declared.
        foreach (var reel in snapshot.Reels)
        {
            FeedReelWindow(_drivenBoard, reel);
        }
        foreach (var harness in snapshot.Boards)
        {
            foreach (var reel in harness.Reels)
            {
                FeedReelWindow(harness.Board, reel);
            }
        }
    }

    private void FeedReelWindow(int board, ReelSnapshot reel)
    {
        // Nothing is drawn when the board has no window for this reel or no catalogue.
        if (!_reels.TryGetValue((board, reel.Index), out var window)
            || !_reelCatalogs.TryGetValue(board, out var catalog))
        {
            return;
        }

        // A strip whose symbol count disagrees with the telemetry belongs to another ROM
        // revision and would paint the wrong symbols, so nothing is painted.
        if (!catalog.TryGetReel(reel.Index, out var strip) || strip is null
            || strip.SymbolCount != reel.SymbolCount)
        {
            return;
        }

        // Steps in one full revolution; every position below is taken modulo this.
        int totalSteps = reel.SymbolCount * reel.StepsPerSymbol;
        // A peek the user is dragging offsets the reported position by its own steps.
        var peek = _peeks.GetValueOrDefault((board, reel.Index));
        peek?.Observe(reel.Position, totalSteps);
        double peekSteps = peek?.Steps ?? 0;
        // The double modulo keeps the step inside 0 to total − 1 even for a negative peek. With
        // position 2, total 80 and a peek of −5.25 steps, the floor is −6, the base is (−4 % 80 +
        // 80) % 80 = 76, and the fraction is 0.75.
        int baseStep = ((reel.Position + (int)Math.Floor(peekSteps)) % totalSteps + totalSteps) % totalSteps;
        double fraction = peekSteps - Math.Floor(peekSteps);
        var settle = _settleEffects.GetValueOrDefault((board, reel.Index));
        // A displaced view is not a reel stopping, so its settle effect is reset.
        if (peek?.Displaced == true) settle?.Reset();
        else settle?.Observe(reel.Position, totalSteps);

        // The catalogue maps the step to the strip index on the payline and how far through that
        // symbol the strip has scrolled.
        var symbolWindow = catalog.MapPosition(reel.Index, baseStep, reel.SymbolCount, reel.StepsPerSymbol);

        var visual = window.Visual;
        int paylineIndex = visual.PaylineCellIndex;

        for (int cell = 0; cell < visual.Images.Length; cell++)
        {
            // Cells are counted from the payline cell. With the payline in cell 2, cell 0 shows
            // the symbol two before the payline symbol.
            var name = catalog.SymbolNameAt(reel.Index, symbolWindow.PaylineIndex + (cell - paylineIndex));
            // Only a changed cell gets a new image and automation name, so a reel that has not
            // moved costs no image work.
            if (!string.Equals(visual.RenderedSymbols[cell], name, StringComparison.Ordinal))
            {
                var symbol = catalog.GetSymbol(reel.Index, name);
                visual.Images[cell].Source = SymbolImage(catalog, reel.Index, symbol);
                AutomationProperties.SetName(
                    visual.Images[cell],
                    DisplaySymbolName(symbol.Name) + " symbol");
                visual.RenderedSymbols[cell] = name;
            }
        }

        // A leftover fraction of a step becomes a fraction of a symbol: 0.75 of a step at 4 steps
        // per symbol adds 0.1875.
        visual.Scroll(symbolWindow.ScrollFraction + fraction / reel.StepsPerSymbol);
        visual.SetSettleOffset(settle?.OffsetFraction ?? 0);
        // A displaced view's payline is not the machine's, so it is suppressed.
        visual.SuppressPayline(peek?.Displaced == true);

        if (window.Position is { } position)
        {
            // For position 7 on a strip of 20 symbols at 4 steps each, this reads "step 07 | 20 x
            // 4".
            position.Text = $"step {reel.Position:D2} | {reel.SymbolCount} x {reel.StepsPerSymbol}";
        }
        if (window.Homed is { } homedLabel)
        {
            homedLabel.Text = reel.Homed ? "homed" : "not homed";
            homedLabel.Foreground = LayoutBrushes.FromResource(reel.Homed ? "SuccessBrush" : "WarningBrush");
        }
    }

    /// <summary>
    /// Only these two symbol names are spoken differently; any other name is used as it is.
    /// </summary>
    private static string DisplaySymbolName(string symbolName) => symbolName switch
    {
        "GBP2" => "£2",
        "GBP5" => "£5",
        _ => symbolName,
    };

    private void OnRenderFrame(object? sender, object e)
    {
        // Eased effects scale with the real gap since the previous frame, capped at a
        // tenth of a second. The first frame after a load reports a zero gap.
        long stamp = Stopwatch.GetTimestamp();
        // A gap of 250 ms is treated as 0.1 s, so a stalled frame cannot fling an effect a long
        // way in one step.
        double elapsed = _lastRenderTimestamp == 0
            ? 0
            : Math.Min(0.1, (stamp - _lastRenderTimestamp) / (double)Stopwatch.Frequency);
        _lastRenderTimestamp = stamp;

        if (_lastSnapshot is { } snapshot)
        {
            // Lamp state is recomputed every frame, not only when a snapshot arrives, so tint
            // brightness, glow and sprite opacity are refreshed between snapshots.
            ApplyLampStates(snapshot);
        }

        bool peekMoved = false;
        foreach (var peek in _peeks.Values)
        {
            // Every peek decays each frame; if any of them moved, the reels are repainted once
            // from the stored snapshot.
            peekMoved |= peek.Decay();
        }
        if (peekMoved && _lastSnapshot is { } peekSnapshot)
        {
            UpdateReels(peekSnapshot);
        }

        // The bounce advances by the real elapsed time; with no gap there is nothing to advance.
        if (_reelSettleBounce && elapsed > 0)
        {
            // Each effect advances even when its reel has no window, and only windows that exist
            // receive the new offset.
            foreach (var ((board, index), settle) in _settleEffects)
            {
                settle.Advance(_reelSettleBounceAmount, _reelStopFirmness, elapsed);
                if (_reels.TryGetValue((board, index), out var reel))
                {
                    reel.Visual.SetSettleOffset(settle.OffsetFraction);
                }
            }
        }

        // Every chute advances on every frame, whether or not its board's last snapshot
        // changed it — a bounce in progress has to settle here.
        foreach (var chute in _allPayoutChutes)
        {
            chute.OnRenderFrame();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after a control is re-parented, and the flag stops a second
        // Rendering subscription.
        if (_renderingHooked)
        {
            return;
        }
        CompositionTarget.Rendering += OnRenderFrame;
        _renderingHooked = true;
        // Starting the clock here means the first frame after loading measures its gap from this
        // moment.
        _lastRenderTimestamp = Stopwatch.GetTimestamp();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_renderingHooked)
        {
            return;
        }
        // Unhooking stops per-frame work while the control is out of the tree; the zero stamp
        // marks that no frame has been timed since.
        CompositionTarget.Rendering -= OnRenderFrame;
        _renderingHooked = false;
        _lastRenderTimestamp = 0;
    }

    private void BuildGlassReflection(LayoutManifest manifest)
    {
        // One rectangle the size of the canvas, never hit-testable, so the reflection cannot take
        // a press meant for a button.
        var reflection = new Rectangle
        {
            Width = manifest.CanvasWidth,
            Height = manifest.CanvasHeight,
            IsHitTestVisible = false,
        };

        // A single angled glint, faintly lifted and falling off on either side, so it
        // reads as glass over the art rather than a white sheen.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0.0, 0.0),
            EndPoint = new Point(1.0, 1.0),
        };
        brush.GradientStops.Add(new GradientStop
        {
            Color = Windows.UI.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF),
            Offset = 0.18,
        });
        brush.GradientStops.Add(new GradientStop
        {
            Color = Windows.UI.Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF),
            Offset = 0.34,
        });
        brush.GradientStops.Add(new GradientStop
        {
            Color = Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF),
            Offset = 0.43,
        });
        brush.GradientStops.Add(new GradientStop
        {
            Color = Windows.UI.Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF),
            Offset = 0.54,
        });
        brush.GradientStops.Add(new GradientStop
        {
            Color = Windows.UI.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF),
            Offset = 0.70,
        });

        reflection.Fill = brush;
        GlassReflectionOverlay.Children.Add(reflection);
        // Applied at build so a reflection strength of zero hides the new layer at once.
        ApplyGlassReflectionStrength();
    }

    private void ApplyGlassReflectionStrength()
    {
        GlassReflectionOverlay.Opacity = _glassReflectionStrength;
        // At zero strength the overlay is collapsed rather than just transparent, so it takes no
        // part in layout or rendering.
        GlassReflectionOverlay.Visibility = _glassReflectionStrength > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Whether the per-station frames draw.
    /// </summary>
    public bool StationOutlines
    {
        get => _stationOutlines;
        set
        {
            // Setting the same value does nothing; a change re-applies visibility to every station
            // frame.
            if (_stationOutlines == value) return;
            _stationOutlines = value;
            ApplyActiveBoard();
        }
    }

    private void ApplyActiveBoard()
    {
        // Frames are rebuilt first if the layout changed, then restyled: the active board's frame
        // takes the active brush at twice the stroke.
        EnsureBoardFrames();
        foreach (var (frameBoard, box) in _boardFrames)
        {
            bool active = _activeBoard == frameBoard;
            box.Visibility = _stationOutlines ? Visibility.Visible : Visibility.Collapsed;
            box.Stroke = LayoutBrushes.FromResource(active ? "StationFrameActiveBrush" : "StationFrameBrush");
            box.StrokeThickness = active ? _frameThickness * 2 : _frameThickness;
        }

        // The marker is hidden when no board is active, nothing is loaded, the active board has no
        // box, or its box has no width.
        if (_activeBoard is not int board || Manifest is not { } manifest
            || !_boardBoxes.TryGetValue(board, out var bounds) || bounds.Width <= 0)
        {
            if (_activeMarker is not null)
            {
                _activeMarker.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // StationMarker works out the bar's rectangle from the board's box and the canvas height.
        var bar = StationMarker.Bar(bounds, manifest.CanvasHeight);
        if (_activeMarker is null)
        {
            // Created once and reused for every later station change until Clear drops it.
            _activeMarker = new Rectangle
            {
                Fill = LayoutBrushes.FromResource("StationMarkerBrush"),
                IsHitTestVisible = false,
            };
            AutomationProperties.SetName(_activeMarker, "Station being played");
            GlowOverlay.Children.Add(_activeMarker);
        }
        _activeMarker.Width = bar.Width;
        _activeMarker.Height = bar.Height;
        // Radii of half the height give the bar fully rounded ends.
        _activeMarker.RadiusX = bar.Height / 2;
        _activeMarker.RadiusY = bar.Height / 2;
        Canvas.SetLeft(_activeMarker, bar.X);
        Canvas.SetTop(_activeMarker, bar.Y);
        _activeMarker.Visibility = Visibility.Visible;
    }

    private void EnsureBoardFrames()
    {
        // Rebuilt only when the box dictionary is a new reference, which Load and Clear assign;
        // restyling alone reuses the frames.
        if (ReferenceEquals(_framedBoxes, _boardBoxes)) return;
        _framedBoxes = _boardBoxes;
        foreach (var (_, box) in _boardFrames)
        {
            GlowOverlay.Children.Remove(box);
        }

        _boardFrames.Clear();
        // A layout with no station boards gets no frames at all.
        if (_stationBoards.Count == 0 || Manifest is not { } manifest)
        {
            return;
        }

        _frameThickness = StationMarker.FrameThickness(manifest.CanvasHeight);
        foreach (int board in _boardBoxes.Keys.OrderBy(board => board))
        {
            var bounds = _boardBoxes[board];
            // A board whose box has no area gets no frame.
            if (bounds.Width <= 0 || bounds.Height <= 0) continue;

            var box = new Rectangle
            {
                Width = bounds.Width,
                Height = bounds.Height,
                Stroke = LayoutBrushes.FromResource("StationFrameBrush"),
                StrokeThickness = _frameThickness,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(box, bounds.X);
            Canvas.SetTop(box, bounds.Y);
            // Under the glow, so a lit lamp or reel window reads above its own frame.
            GlowOverlay.Children.Insert(0, box);
            _boardFrames.Add((board, box));
        }
    }

    private void OnContentPointerPressed(object sender, PointerRoutedEventArgs args)
    {
        if (_stationBoards.Count == 0) return;
        // Read relative to LayoutCanvas, so the origin shift and the zoom transform are undone and
        // the point is in layout coordinates.
        var point = args.GetCurrentPoint(LayoutCanvas).Position;
        if (StationFocus.BoardAt(_boardBoxes, _pointerBoards, point.X, point.Y) is int board)
        {
            BoardSelected?.Invoke(this, board);
        }
    }

    private void Place(LayoutElement element, FrameworkElement visual)
    {
        // A zero width or height leaves the visual to size itself.
        if (element.Width > 0) visual.Width = element.Width;
        if (element.Height > 0) visual.Height = element.Height;
        // Hidden elements stay faintly visible while editing and are collapsed in play. The choice
        // is made here, once, from EditMode at build time.
        if (element.HideInViewMode)
        {
            if (EditMode)
            {
                visual.Opacity = HiddenInPlayOpacity;
            }
            else
            {
                visual.Visibility = Visibility.Collapsed;
            }
        }

        Canvas.SetLeft(visual, element.X);
        Canvas.SetTop(visual, element.Y);
        LayoutCanvas.Children.Add(visual);
        // Registered by id after being added to the canvas; a later element with the same id
        // replaces this entry.
        _placed[element.Id] = new PlacedElement(element, visual);
    }

    /// <summary>
    /// Any fit other than the three named ones stretches to fill.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Stretch ToStretch(ImageFit fit) => fit switch
    {
        ImageFit.Uniform => Microsoft.UI.Xaml.Media.Stretch.Uniform,
        ImageFit.UniformToFill => Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        ImageFit.None => Microsoft.UI.Xaml.Media.Stretch.None,
        _ => Microsoft.UI.Xaml.Media.Stretch.Fill,
    };

    /// <summary>
    /// Any other alignment is left-aligned.
    /// </summary>
    private static TextAlignment Alignment(TextAlign align) => align switch
    {
        TextAlign.Centre => TextAlignment.Center,
        TextAlign.Right => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    /// <summary>
    /// Any other vertical alignment is top.
    /// </summary>
    private static VerticalAlignment Vertical(VerticalTextAlign align) => align switch
    {
        VerticalTextAlign.Centre => VerticalAlignment.Center,
        VerticalTextAlign.Bottom => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Top,
    };

    /// <summary>
    /// The match ignores case, and a null or unrecognised weight is Normal.
    /// </summary>
    private static FontWeight Weight(string? weight) => weight?.ToLowerInvariant() switch
    {
        "bold" => FontWeights.Bold,
        "semibold" => FontWeights.SemiBold,
        "light" => FontWeights.Light,
        _ => FontWeights.Normal,
    };

    // --- zoom and pan -----------------------------------------------------

    public double UserZoom => _zoom;

    /// <summary>
    /// Rounded to the nearest percent: a zoom of 1.234 reports 123.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(_zoom * 100);

    /// <summary>
    /// Returns to the fitted view with no offset and tells listeners.
    /// </summary>
    public void ResetZoom()
    {
        _zoom = 1;
        _panX = 0;
        _panY = 0;
        CommitZoomTransform();
        ZoomChanged?.Invoke(this, this);
    }

    public void SetZoomPercent(double percent)
    {
        // 250 percent becomes 2.5, zooming about the design point currently at the view's centre.
        ApplyZoom(percent / 100, CentreDesignPoint());
    }

    /// <summary>
    /// Sizes the content to the canvas plus anything placed beyond it, shifting the layers
    /// so elements left of or above the origin come into view.
    /// </summary>
    internal void FitToContentBounds(LayoutManifest manifest)
    {
        // With a 1000 × 800 canvas and an element at X −50 that is 100 wide, the left edge becomes
        // −50, the content is 1050 wide and the layers shift right by 50. An element past the
        // right or bottom edge grows the content the same way.
        ArgumentNullException.ThrowIfNull(manifest);
        double left = 0;
        double top = 0;
        double right = manifest.CanvasWidth;
        double bottom = manifest.CanvasHeight;
        foreach (var element in manifest.Elements)
        {
            left = Math.Min(left, element.X);
            top = Math.Min(top, element.Y);
            right = Math.Max(right, element.X + element.Width);
            bottom = Math.Max(bottom, element.Y + element.Height);
        }
        // Each size is at least 1, so an empty manifest still gives ContentRoot a positive size.
        ContentRoot.Width = Math.Max(1, right - left);
        ContentRoot.Height = Math.Max(1, bottom - top);

        // No transform is applied when nothing lies left of or above the origin.
        Transform? shift = left != 0 || top != 0
            ? new TranslateTransform { X = -left, Y = -top }
            : null;
        LayoutCanvas.RenderTransform = shift;
        GlowOverlay.RenderTransform = shift;
        GlassReflectionOverlay.RenderTransform = shift;
        EditOverlay.RenderTransform = shift;
        // The content size may have changed, so the pan is re-clamped before the transform is
        // written.
        ClampPan();
        CommitZoomTransform();
    }

    private void InitialiseZoom()
    {
        // Every handler passes handledEventsToo, so zoom and pan see events that buttons or reel
        // peeks have already handled.
        AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnZoomWheel), true);
        AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnZoomPointerPressed), true);
        AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnZoomPointerMoved), true);
        AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnZoomPointerReleased), true);
        AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(OnZoomPointerReleased), true);
        AddHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler(OnZoomDoubleTapped), true);
        // The view's clip follows its size, so zoomed content never draws outside the control.
        SizeChanged += (_, _) => UpdateViewClip();
    }

    private void OnZoomWheel(object sender, PointerRoutedEventArgs e)
    {
        int delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        if (delta == 0)
        {
            return;
        }
        // A standard wheel notch of 120 multiplies the zoom by 1.2 and a notch back divides by it;
        // from zoom 1 one notch gives 1.2. The pivot is the pointer's position in ContentRoot
        // coordinates.
        ApplyZoom(_zoom * Math.Pow(1.2, delta / 120.0), e.GetCurrentPoint(ContentRoot).Position);
        e.Handled = true;
    }

    private void OnZoomPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var properties = e.GetCurrentPoint(this).Properties;
        // Middle drag always pans; a left drag pans with Space held, or when zoomed in
        // and nothing beneath took the press.
        bool spaceDrag = properties.IsLeftButtonPressed && IsSpaceHeld();
        // Relying on Handled means a press a button or reel peek already took never starts a pan.
        bool zoomedDrag = properties.IsLeftButtonPressed && !e.Handled && _zoom > 1;
        if (!properties.IsMiddleButtonPressed && !spaceDrag && !zoomedDrag)
        {
            return;
        }
        _panning = true;
        // The owning pointer is remembered so moves from any other pointer are ignored during this
        // pan.
        _panPointerId = e.Pointer.PointerId;
        _lastPanPosition = e.GetCurrentPoint(this).Position;
        CapturePointer(e.Pointer);
        SetCursor(InputSystemCursorShape.SizeAll);
        e.Handled = true;
    }

    /// <summary>
    /// Reads the Space key's state for this thread at the moment of the press.
    /// </summary>
    private static bool IsSpaceHeld() =>
        InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Space)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnZoomPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_panning || e.Pointer.PointerId != _panPointerId)
        {
            return;
        }
        // Screen movement is divided by the fit scale to get content units: at scale 0.5 a
        // 10-pixel drag moves the pan 20 units. Before layout the scale is 0 and no pan is
        // applied.
        double scale = FitScale();
        if (scale > 0)
        {
            var position = e.GetCurrentPoint(this).Position;
            _panX += (position.X - _lastPanPosition.X) / scale;
            _panY += (position.Y - _lastPanPosition.Y) / scale;
            _lastPanPosition = position;
            ClampPan();
            CommitZoomTransform();
            ZoomChanged?.Invoke(this, this);
        }
        e.Handled = true;
    }

    private void OnZoomPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_panning)
        {
            return;
        }
        _panning = false;
        ReleasePointerCapture(e.Pointer);
        ClearCursor();
        e.Handled = true;
    }

    private void OnZoomDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Only a zoomed-in view resets; at zoom 1 the double tap is left unhandled for others.
        if (_zoom > 1)
        {
            ResetZoom();
            e.Handled = true;
        }
    }

    /// <summary>Zooms to <paramref name="target"/>, keeping <paramref name="pivot"/> where it is on screen.</summary>
    private void ApplyZoom(double target, Point pivot)
    {
        double zoom = Math.Clamp(target, MinZoom, MaxZoom);
        // A point's screen position is point × zoom + pan, so this keeps the pivot fixed. Zooming
        // 1 → 2 about (100, 50) from zero pan gives pan (−100, −50), and 100 × 2 − 100 is still
        // 100.
        _panX += pivot.X * (_zoom - zoom);
        _panY += pivot.Y * (_zoom - zoom);
        _zoom = zoom;
        ClampPan();
        CommitZoomTransform();
        ZoomChanged?.Invoke(this, this);
    }

    private void ClampPan()
    {
        double width = ContentRoot.Width;
        double height = ContentRoot.Height;
        // Nothing is clamped until ContentRoot has a real size.
        if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
        {
            return;
        }
        // At zoom 2 and width 1000 the pan X stays between −1000 and 0, so the scaled content
        // always covers the view; at zoom 1 both offsets are forced to 0.
        _panX = Math.Clamp(_panX, width * (1 - _zoom), 0);
        _panY = Math.Clamp(_panY, height * (1 - _zoom), 0);
    }

    private void CommitZoomTransform()
    {
        // The only place the transform is written; every zoom and pan change passes through here.
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        ZoomTransform.TranslateX = _panX;
        ZoomTransform.TranslateY = _panY;
    }

    /// <summary>How many screen pixels one design unit takes at zoom 1; zero before layout.</summary>
    private double FitScale()
    {
        double width = ContentRoot.Width;
        double height = ContentRoot.Height;
        if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0
            || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return 0;
        }
        return Math.Min(ActualWidth / width, ActualHeight / height);
    }

    private Point CentreDesignPoint()
    {
        double width = ContentRoot.Width;
        double height = ContentRoot.Height;
        if (!double.IsNaN(width) && !double.IsNaN(height) && _zoom > 0)
        {
            // Turns the content's centre into an unzoomed point: width 1000, zoom 2 and pan −500
            // give (500 + 500) / 2 = 500. An unsized ContentRoot gives the origin.
            return new Point((width / 2 - _panX) / _zoom, (height / 2 - _panY) / _zoom);
        }
        return new Point(0, 0);
    }

    private void SetCursor(InputSystemCursorShape shape)
    {
        // Shows the move cursor over this control while panning; ClearCursor puts the default
        // back.
        ProtectedCursor = InputSystemCursor.Create(shape);
    }

    private void ClearCursor()
    {
        ProtectedCursor = null;
    }

    private void UpdateViewClip()
    {
        // The clip runs from the origin to the control's actual size, so zoomed content is cut off
        // at the control's edges.
        Clip = new RectangleGeometry { Rect = new Rect(0, 0, ActualWidth, ActualHeight) };
    }
}
