/*
 * The main window's state: the settings, host and start-up plan the constructor creates, the
 * loaded layout and its edit model, the window modes, the editor's drag, resize, marquee and list
 * state, the open tool windows, the update checks, and the "already reported" notices that keep
 * the status bar from repeating itself. Also the window's fixed sizes and limits and the Win32
 * and DWM functions the desktop-machine mode, the aspect-ratio subclass and the DPI sizing call.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalvidex.Core.Reels;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Updates;
using Point = Windows.Foundation.Point;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    // ---------- Fixed sizes, limits and texts ----------

    /// <summary>The shortest press the machine is shown; a quicker tap is held down this long.</summary>
    private const int MinPressHoldMs = 100;
    /// <summary>One zoom-in or zoom-out step, in percent of the cabinet's size.</summary>
    private const double ZoomStepPercent = 10;
    /// <summary>Appended to the layout path for the crash-time copy of unsaved edits.</summary>
    private const string AutosaveSuffix = ".autosave";
    /// <summary>The tag of the base (no style) entry in the style menu and combo box, and the --skin value for it.</summary>
    private const string BaseStyleTag = "base";
    private const double MinDockWidth = 160;
    private const double MaxDockWidth = 640;
    private const double SidePanelMinWidth = 260;
    private const double CabinetColumnMinWidth = 320;
    private const double ToolbarDropDownFallbackWidth = 64;
    private const double ToolbarSeparatorFallbackWidth = 17;
    /// <summary>Adorner outline width at 100% zoom; scaled by EditorChromeScale.</summary>
    private const double AdornerStrokeThickness = 1.5;
    /// <summary>Marquee, guides and group outlines sit above the elements...</summary>
    private const int OverlayFurnitureZIndex = 10_000;
    /// <summary>...and the resize grips above those.</summary>
    private const int OverlayHandleZIndex = 10_001;
    /// <summary>About ten seconds of the 40 MHz board without finishing its boot.</summary>
    private const long StalledBootCycles = 400_000_000;
    /// <summary>The bundle the Start page's "Start machine" button opens.</summary>
    private const string ShippedBundleFileName = "reference.dalvidex";
    /// <summary>VK_OEM_COMMA, which VirtualKey has no name for (Ctrl+, opens Settings).</summary>
    private const int CommaVirtualKey = 0xBC;
    private const string LinkedRewindExplanation =
        "Rewind is off for linked cabinets: the stations share one community link, and rewinding one station would leave the others out of step.";
    private const string PageSizeHelpText =
        "The page is the cabinet face every element is placed on, in layout units. Its width and height can be changed later.";
    private const string LearnIdleText = "Turn Learn on, then make the lamp light on the machine.";
    private const string LearnWatchingText = "Watching the lamps: those that change most are listed first.";

    // Win32 and DWM constants.
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x80;
    private const uint WmNcLButtonDown = 0x00A1;
    private const uint WindowMessageSizing = 0x0214;
    private const uint WindowMessageEnterSizeMove = 0x0231;

    // ---------- Created by the constructor ----------

    private readonly CabinetSettings _settings;
    private readonly StartupPlan _startup;
    private readonly EmulatorHost _host;
    private readonly ReelStripLibrary _reelLibrary;
    private readonly SolidColorBrush _lampOnText;
    private readonly SolidColorBrush _buttonOff;
    private readonly SolidColorBrush _buttonBorder;
    private readonly SolidColorBrush _buttonText;
    private readonly SolidColorBrush _primaryButtonOff;
    private readonly SolidColorBrush _primaryButtonBorder;
    // Looked up on first use.
    private SolidColorBrush? _selectionStroke;
    private SolidColorBrush? _marqueeFill;
    private SolidColorBrush? _stableOk;
    private SolidColorBrush? _stableBusy;
    private SolidColorBrush? _stableBad;

    // ---------- The machine and its layout ----------

    /// <summary>Whether a machine runs in this window; the Start page shows while it is false.</summary>
    private bool _machineOpen;
    /// <summary>The layout last rendered, kept for lamp and board lookups.</summary>
    private LayoutManifest? _layout;
    private string? _layoutPath;
    private LayoutEditModel? _editModel;
    /// <summary>Null for the base style.</summary>
    private Guid? _activeSkinId;
    private bool _dirty;
    private bool _autosavePending;
    private DispatcherQueueTimer? _autosaveTimer;
    private bool _recoveryOffered;
    private bool _closeConfirmed;
    private bool _closeLayoutInProgress;
    private bool _closed;

    // ---------- Window modes ----------

    private bool _editMode;
    private bool _kioskMode;
    private bool _arcadeChromeless;
    private bool _desktopMachine;
    private bool _fullscreen;
    /// <summary>Set by a launch option; while it holds a value the stats panel choice is not saved.</summary>
    private bool? _statsOverride;
    // What the desktop-machine mode replaced, put back when it ends.
    private SystemBackdrop? _savedBackdrop;
    private Brush? _savedBodyBackground;
    private bool _savedAlwaysOnTop;
    private nint _savedExtendedStyle;
    private Windows.UI.Composition.Compositor? _backdropCompositor;
    private Windows.UI.Composition.ICompositionSupportsSystemBackdrop? _backdropTarget;
    // The aspect-ratio subclass; the delegate is kept so the collector cannot free it while installed.
    private AspectRatioSubclassProc? _aspectRatioSubclass;
    private nint _aspectRatioWindow;
    private double _interactiveResizeAspect;

    // ---------- Stations ----------

    /// <summary>The player station the keyboard plays.</summary>
    private int _activeBoard;
    /// <summary>The board shown as focused; 0 when the top box is.</summary>
    private int _focusedBoard;
    /// <summary>The board the editor works on; null for the whole cabinet.</summary>
    private int? _editBoard;
    private InputKeyboardSource? _keyboardSource;

    // ---------- Editor ----------

    private bool _snapToGrid;
    private bool _snapToGuides;
    private bool _capturingChord;
    private bool _dragging;
    private bool _dragMoved;
    private Point _dragOrigin;
    private bool _resizing;
    private ResizeGrip _activeGrip;
    private Point _resizeOrigin;
    private ElementBounds _resizeStart;
    private Rectangle? _marquee;
    private bool _marqueeActive;
    private bool _marqueeAddsToSelection;
    private Point _marqueeStart;
    private bool _extracting;
    private PendingExtract? _pendingExtract;
    private InsertElementKind? _draggingInsertKind;
    private InsertElementKind? _lastCentredInsertKind;
    private int _centredInsertRepeat;
    private bool _suppressPropertyDock;
    private bool _suppressElementListSync;
    private bool _suppressBoardFilter;
    private bool _suppressSkinSelector;
    private bool _elementListControlChanging;
    private bool _elementListReordering;
    private LayoutEditModel? _elementListReorderModel;
    private string[]? _elementListReorderBefore;
    // The geometry rows of the property dock, refreshed in place while an element moves.
    private NumberBox? _xBox;
    private NumberBox? _yBox;
    private NumberBox? _widthBox;
    private NumberBox? _heightBox;

    // ---------- Docks, toolbar, zoom and gallery ----------

    private DockSplitter? _draggingSplitter;
    private double _splitterOriginX;
    private double _splitterStartWidth;
    /// <summary>Null until the stats dock is sized, so the panels scale with their viewport.</summary>
    private double? _statsDockWidth;
    private bool _statsFollowedInitialSeat;
    private bool _toolbarOverflowReady;
    private bool _toolbarOverflowRefreshQueued;
    private bool _toolbarOverflowWritingVisibility;
    private bool _syncingZoom;
    private int _galleryLoadVersion;

    // ---------- Tool windows, one of each ----------

    private SettingsWindow? _settingsWindow;
    private HelpWindow? _helpWindow;
    private AboutWindow? _aboutWindow;
    private SoakTestWindow? _soakTestWindow;
    private SnapshotsWindow? _snapshotsWindow;
    private DoorsAndKeysWindow? _doorsAndKeysWindow;
    private LampMatrixWindow? _lampMatrixWindow;
    private MachineInfoWindow? _machineInfoWindow;
    private PlugsAndSwitchesWindow? _plugsAndSwitchesWindow;
    private KeyMappingWindow? _keyMappingWindow;
    private ReelSymbolArtworkWindow? _reelSymbolWindow;

    // ---------- Updates and reports ----------

    private DispatcherTimer? _updateTimer;
    private bool _updateCheckInProgress;
    private bool _updateApplyInProgress;
    /// <summary>The release offered on the notice bar, until it is staged or dismissed.</summary>
    private UpdateManifest? _offeredUpdate;
    // The last notice of each kind already shown, so each is reported once.
    private string? _reportedLinkNotice;
    private string? _reportedRamDumpPath;
    private string? _reportedRewindResult;
    private string? _reportedAutoplayStopNotice;

    // ---------- Win32 and DWM ----------

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr handle);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    [DllImport("dwmapi.dll")]
    private static extern int DwmEnableBlurBehindWindow(IntPtr hwnd, ref DwmBlurBehind blurBehind);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowSubclass(IntPtr hwnd, AspectRatioSubclassProc procedure, nuint subclassId, nuint referenceData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveWindowSubclass(IntPtr hwnd, AspectRatioSubclassProc procedure, nuint subclassId);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hwnd, uint message, nuint wParam, nint lParam);
}
