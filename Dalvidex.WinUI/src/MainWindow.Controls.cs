/*
 * Creates every control of the main window as a field and connects each one to an event handler.
 * Because every field is created where it is declared, none of them is ever null.
 * InitializeComponent only attaches handlers to events. It sets no properties and builds no
 * layout. It must run only once, because a second call would attach every handler again and each
 * click would then run twice. Some toolbar buttons and menu items share a single handler, and
 * loops wire the arrays of zoom and insert items.
 */
#pragma warning disable CA1416
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Shapes;
using Dalvidex.WinUI.Controls;

namespace Dalvidex.WinUI;

/// <summary>
/// The main window: title bar, menu bar and icon toolbar, the cabinet view between its
/// docks over a status bar of machine readouts, plus the welcome and machine gallery
/// overlays.
/// </summary>
public sealed partial class MainWindow : Window
{
    // Window frame: title bar, toolbar, notice bar, body and status bar.
    private Grid RootGrid = new();
    private Grid TitleBarRoot = new();
    private Grid ToolbarRoot = new();
    /// <summary>
    /// An InfoBar starts with IsOpen false, so this bar stays hidden until something opens it, and
    /// none of its events are subscribed here.
    /// </summary>
    private InfoBar NoticeBar = new();
    private Grid BodyRootGrid = new();
    private Grid StatusBarRoot = new();

    // Desktop machine and arcade chrome.
    private Button DesktopMachineMoveGrip = new();
    private Button DesktopMachineExitButton = new();
    private Button ArcadeCloseButton = new();

    // Status bar readouts.
    private Border ScratchBadge = new();
    /// <summary>
    /// None of the status bar readouts from here to StableText gets an event handler, so changing
    /// one of them never calls back into the window.
    /// </summary>
    private TextBlock StatusText = new();
    private TextBlock ModeText = new();
    private TextBlock RunStateText = new();
    private TextBlock RateText = new();
    private TextBlock InstructionText = new();
    private TextBlock PcText = new();
    private TextBlock ReelSummaryText = new();
    private TextBlock CcTalkText = new();
    private TextBlock CreditText = new();
    private TextBlock StatusRomText = new();
    private Ellipse StableLight = new();
    private TextBlock StableText = new();

    // Cabinet column and docks.
    private ColumnDefinition CabinetColumn = new();
    /// <summary>
    /// A ColumnDefinition changes layout only after it is added to a Grid's ColumnDefinitions, and
    /// a definition can belong to only one Grid.
    /// </summary>
    private ColumnDefinition SidePanelColumn = new();
    private SplitterStrip LeftDockSplitter = new();
    private Border LeftDockPanel = new();
    private Border CabinetCard = new();
    private ScrollViewer SidePanelScroller = new();
    private Grid StatsDockHost = new();
    private SplitterStrip StatsDockSplitter = new();
    private SplitterStrip RightDockSplitter = new();
    private Border RightDockPanel = new();

    // Welcome and machine gallery overlays.
    private Border WelcomeOverlay = new();
    private Border MachineGalleryOverlay = new();
    private ProgressRing MachineGalleryProgress = new();
    private TextBlock MachineGalleryEmpty = new();
    /// <summary>
    /// A GridView raises ItemClick only when its IsItemClickEnabled is true, so
    /// OnMachineGalleryItemClicked runs only if that flag is set.
    /// </summary>
    private GridView MachineGalleryGrid = new();
    private Button MachineGalleryCloseButton = new();
    private StackPanel WelcomeArcadeRow = new();
    private TextBlock WelcomeNoRecent = new();
    /// <summary>
    /// As with the gallery grid, ItemClick reaches OnWelcomeRecentClicked only while
    /// IsItemClickEnabled is true.
    /// </summary>
    private ListView WelcomeRecentList = new();
    private HyperlinkButton WelcomeClearRecent = new();
    private Button WelcomeRelaunchArcade = new();
    private Button WelcomeCloseArcade = new();
    private Button WelcomeArcadeButton = new();
    private Button WelcomeShippedMachine = new();
    private Button WelcomeBrowseMachinesButton = new();
    private Button WelcomeOpenLayoutButton = new();
    private Button WelcomeOpenRomButton = new();

    // Property dock, stats and the cabinet itself.
    private TextBlock PropertyDockHeader = new();
    private StackPanel PropertyHost = new();
    private StatsPanel CabinetStatsPanel = new();
    private TextBlock DisplayText = new();
    private TextBlock VfdText = new();
    private CabinetView Cabinet = new();

    // Element list and insert toolbox.
    private ListView ElementList = new();
    /// <summary>
    /// This toggle and the lock toggle are wired through Click, which only user interaction raises.
    /// Code can set IsChecked to match an element's state without running the handler again.
    /// </summary>
    private ToggleButton ElementListVisibilityToggle = new();
    private ToggleButton ElementListLockToggle = new();
    private StackPanel BoardFilterPanel = new();
    /// <summary>
    /// SelectionChanged also fires when SelectedIndex or SelectedItem is set in code, so refilling
    /// or preselecting the board filter also runs OnBoardFilterChanged.
    /// </summary>
    private ComboBox BoardFilter = new();
    private ItemsControl InsertToolboxItems = new();
    private Button UpdateNowButton = new();

    // Toolbar.
    private Grid LeftToolbarGroup = new();
    /// <summary>
    /// This toggle and MenuStatsPanel have separate handlers, OnStatsPanelToggled and
    /// OnMenuViewStatsPanel. Setting IsChecked on one of them raises no Click on the other.
    /// </summary>
    private AppBarToggleButton StatsPanelToggle = new();
    /// <summary>
    /// This button and MenuFileSettings share OnMenuSettings, so the toolbar and the File menu open
    /// settings the same way.
    /// </summary>
    private AppBarButton SettingsButton = new();
    private AppBarButton HideToolbarButton = new();
    private StackPanel LeftCommandStrip = new();
    private AppBarButton ToolbarOverflowButton = new();
    private WrapPanel ToolbarOverflowPanel = new();
    private AppBarButton OpenLayoutButton = new();
    /// <summary>
    /// Like the board filter, this selector raises SelectionChanged on selection changes made in
    /// code as well as on user picks.
    /// </summary>
    private ComboBox SkinSelector = new();
    private AppBarSeparator SkinSelectorSeparator = new();
    private AppBarButton ResetButton = new();
    private AppBarButton ClearRamButton = new();
    /// <summary>
    /// The toolbar Turbo toggle uses OnTurboToggled, while the Developer menu's MenuTurbo uses
    /// OnMenuDeveloperTurbo.
    /// </summary>
    private AppBarToggleButton TurboToggle = new();
    /// <summary>
    /// The Pause state has two controls: this toggle goes to OnPauseToggled, and MenuPause goes to
    /// OnMenuMachinePause.
    /// </summary>
    private AppBarToggleButton PauseToggle = new();
    private AppBarToggleButton AutoplayToggle = new();
    private AppBarToggleButton SoundToggle = new();
    private AppBarToggleButton EditModeToggle = new();
    /// <summary>
    /// This button and MenuFileSave share OnMenuFileSave, so saving from the toolbar and from the
    /// File menu takes the same path.
    /// </summary>
    private AppBarButton SaveLayoutButton = new();
    private AppBarToggleButton SnapToGuidesToggle = new();
    private AppBarToggleButton SnapToGridToggle = new();
    private DropDownButton ExtractSpriteButton = new();
    private DropDownButton ZoomDropDown = new();
    /// <summary>
    /// ValueChanged fires on every change to Value, including changes made in code. Copying the
    /// slider's value into ZoomNumberBox therefore raises OnZoomNumberChanged, and copying back
    /// raises this handler again.
    /// </summary>
    private Slider ZoomSlider = new();
    /// <summary>
    /// This reset button uses OnZoomResetClick, which is a different handler from the one behind
    /// MenuZoomReset.
    /// </summary>
    private Button ZoomResetButton = new();
    private Button ZoomOutButton = new();
    /// <summary>
    /// A NumberBox reports a Value of NaN when its text is cleared, so OnZoomNumberChanged can
    /// receive NaN as well as numbers.
    /// </summary>
    private NumberBox ZoomNumberBox = new();
    private Button ZoomInButton = new();
    private MenuFlyoutItem MenuExtractLamp = new();
    private MenuFlyoutItem MenuExtractButton = new();
    private MenuFlyoutItem MenuExtractImage = new();

    // Title bar and menu bar.
    private ColumnDefinition TitleBarRightSpacer = new();
    private Grid TitleBarDragRegion = new();
    private MenuBar MainMenuBar = new();
    private MenuBarItem MenuEditBar = new();
    private MenuBarItem MenuInsertBar = new();
    private MenuBarItem MenuArrangeBar = new();
    private MenuBarItem MenuMachineBar = new();
    private MenuBarItem MenuCabinetBar = new();
    private MenuBarItem MenuDeveloperBar = new();
    private TextBlock TitleBarText = new();

    // Help menu.
    private MenuFlyoutItem MenuHelpContents = new();
    private MenuFlyoutItem MenuHelpShortcuts = new();
    /// <summary>
    /// This menu item uses OnMenuHelpCheckUpdates, and UpdateNowButton in the element dock uses
    /// OnUpdateNowClick.
    /// </summary>
    private MenuFlyoutItem MenuHelpCheckUpdates = new();
    private MenuFlyoutItem MenuHelpAbout = new();

    // Developer menu.
    private ToggleMenuFlyoutItem MenuTurbo = new();
    private MenuFlyoutItem MenuSoakTest = new();
    private MenuFlyoutItem MenuDumpRam = new();
    private MenuFlyoutItem MenuFactoryResetLayouts = new();
    private MenuFlyoutItem MenuLogging = new();

    // Cabinet menu.
    private MenuFlyoutSubItem MenuCabinetStyle = new();
    private MenuFlyoutItem MenuManageCabinetStyles = new();
    private MenuFlyoutItem MenuCabinetDoorsKeys = new();
    private MenuFlyoutItem MenuCabinetPlugsSwitches = new();
    private MenuFlyoutItem MenuCabinetKeyMapping = new();
    private MenuFlyoutItem MenuCabinetMachineInfo = new();
    private MenuFlyoutItem MenuCabinetAddStation = new();
    private MenuFlyoutItem MenuCabinetRemoveStation = new();

    // Machine menu.
    private ToggleMenuFlyoutItem MenuPause = new();
    private MenuFlyoutItem MenuMachineReset = new();
    private MenuFlyoutItem MenuMachineClearRam = new();
    private ToggleMenuFlyoutItem MenuAutoplay = new();
    /// <summary>
    /// A MenuFlyoutSubItem has no Click event, so this item and the other sub-menus get no handler
    /// here.
    /// </summary>
    private MenuFlyoutSubItem MenuAutoplayStations = new();
    private ToggleMenuFlyoutItem MenuSound = new();
    private MenuFlyoutItem MenuSnapshots = new();
    private MenuFlyoutItem MenuRewind = new();
    private MenuFlyoutItem MenuShowBatteryFile = new();

    // View menu.
    private ToggleMenuFlyoutItem MenuEditMode = new();
    private ToggleMenuFlyoutItem MenuShowToolbar = new();
    private ToggleMenuFlyoutItem MenuStatsPanel = new();
    private MenuFlyoutItem MenuLampMatrix = new();
    private ToggleMenuFlyoutItem MenuSidePanel = new();
    private ToggleMenuFlyoutItem MenuStationOutlines = new();
    private ToggleMenuFlyoutItem MenuFullscreen = new();
    private ToggleMenuFlyoutItem MenuDesktopMachine = new();
    private ToggleMenuFlyoutItem MenuAlwaysOnTop = new();
    private MenuFlyoutItem MenuArcade = new();
    /// <summary>
    /// All six zoom items share OnMenuViewZoomLevel, so that handler can tell them apart only by
    /// its sender. A seventh new() in this array would be wired automatically by the loop.
    /// </summary>
    private MenuFlyoutItem[] MenuZoomLevels = [new(), new(), new(), new(), new(), new()];
    private MenuFlyoutItem MenuZoomReset = new();

    // Arrange menu.
    private MenuFlyoutItem MenuBringToFront = new();
    private MenuFlyoutItem MenuBringForward = new();
    private MenuFlyoutItem MenuSendBackward = new();
    private MenuFlyoutItem MenuSendToBack = new();
    private MenuFlyoutItem MenuGroup = new();
    private MenuFlyoutItem MenuUngroup = new();
    private MenuFlyoutSubItem MenuAlign = new();
    private MenuFlyoutSubItem MenuDistribute = new();
    private MenuFlyoutItem MenuDistributeHorizontally = new();
    private MenuFlyoutItem MenuDistributeVertically = new();
    private MenuFlyoutItem MenuAlignLeft = new();
    private MenuFlyoutItem MenuAlignCentre = new();
    private MenuFlyoutItem MenuAlignRight = new();
    private MenuFlyoutItem MenuAlignTop = new();
    private MenuFlyoutItem MenuAlignMiddle = new();
    private MenuFlyoutItem MenuAlignBottom = new();

    // Insert menu.
    private MenuFlyoutItem[] MenuInsertElements =
    [
        new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(),
    ];
    /// <summary>
    /// The background item is wired on its own, outside the loop. It shares OnMenuInsertElement
    /// with the thirteen entries of MenuInsertElements, so that handler also depends on the sender
    /// to know what to insert.
    /// </summary>
    private MenuFlyoutItem MenuInsertBackground = new();
    /// <summary>
    /// This item uses OnMenuAddLampFromSprites. The toolbar's MenuExtractLamp uses a different
    /// handler, OnExtractLampClick.
    /// </summary>
    private MenuFlyoutItem MenuAddLampFromSprites = new();
    private MenuFlyoutItem MenuAddButtonFromSprites = new();

    // Edit menu.
    private MenuFlyoutItem MenuUndo = new();
    private MenuFlyoutItem MenuRedo = new();
    private MenuFlyoutItem MenuCut = new();
    private MenuFlyoutItem MenuCopy = new();
    private MenuFlyoutItem MenuCopyFormat = new();
    private MenuFlyoutItem MenuPaste = new();
    private MenuFlyoutItem MenuPasteFormat = new();
    private MenuFlyoutItem MenuDuplicate = new();
    private MenuFlyoutItem MenuDelete = new();
    private MenuFlyoutItem MenuSelectAll = new();
    /// <summary>
    /// The Edit menu lock uses OnMenuEditLockSelection, while the element list's lock toggle uses
    /// OnElementListLockClick.
    /// </summary>
    private ToggleMenuFlyoutItem MenuLockSelection = new();
    private MenuFlyoutItem MenuReelSymbols = new();

    // File menu.
    private MenuFlyoutItem MenuFileNewLayout = new();
    private MenuFlyoutItem MenuFileNewLinkedCabinet = new();
    private MenuFlyoutItem MenuFileOpenLayout = new();
    /// <summary>
    /// This is the only control subscribed to OnMenuFileOpenRom. The toolbar's OpenLayoutButton is
    /// subscribed to OnMenuFileOpenLayout, and WelcomeOpenRomButton to OnWelcomeOpenRom.
    /// </summary>
    private MenuFlyoutItem MenuFileOpenRom = new();
    private MenuFlyoutItem MenuFileBrowseMachines = new();
    /// <summary>
    /// The recent-files sub-menu has no handler of its own. Any items it shows must be given their
    /// own Click handlers.
    /// </summary>
    private MenuFlyoutSubItem MenuOpenRecent = new();
    private MenuFlyoutItem MenuFileCloseLayout = new();
    private MenuFlyoutItem MenuFileImportSkin = new();
    private MenuFlyoutItem MenuFileSave = new();
    private MenuFlyoutItem MenuFileSaveAs = new();
    private MenuFlyoutItem MenuFileRevert = new();
    private MenuFlyoutItem MenuFileSettings = new();
    /// <summary>
    /// Exit has its own handler, OnMenuFileExit, and no toolbar button here shares it.
    /// </summary>
    private MenuFlyoutItem MenuFileExit = new();

    /// <summary>Hooks every window element up to its handler.</summary>
    private void InitializeComponent()
    {
        RootGrid.Loaded += OnRootLoaded;

        // A button marks its own presses handled, so the grip listens for handled presses too.
        DesktopMachineMoveGrip.AddHandler(UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(OnDesktopMachineMoveGripPressed), true);
        DesktopMachineExitButton.Click += OnDesktopMachineExitClick;
        ArcadeCloseButton.Click += OnArcadeCloseClick;

        MachineGalleryGrid.ItemClick += OnMachineGalleryItemClicked;
        MachineGalleryCloseButton.Click += OnMachineGalleryClose;
        WelcomeRecentList.ItemClick += OnWelcomeRecentClicked;
        WelcomeClearRecent.Click += OnWelcomeClearRecent;
        WelcomeRelaunchArcade.Click += OnWelcomeRelaunchArcadeClick;
        WelcomeCloseArcade.Click += OnWelcomeCloseArcadeClick;
        WelcomeArcadeButton.Click += OnWelcomeArcadeClick;
        WelcomeShippedMachine.Click += OnWelcomeStartShipped;
        WelcomeBrowseMachinesButton.Click += OnWelcomeBrowseMachines;
        WelcomeOpenLayoutButton.Click += OnWelcomeOpenLayout;
        WelcomeOpenRomButton.Click += OnWelcomeOpenRom;

        ElementList.DragItemsStarting += OnElementListDragItemsStarting;
        ElementList.DragItemsCompleted += OnElementListDragItemsCompleted;
        ElementList.SelectionChanged += OnElementListSelectionChanged;
        ElementListVisibilityToggle.Click += OnElementListVisibilityClick;
        ElementListLockToggle.Click += OnElementListLockClick;
        BoardFilter.SelectionChanged += OnBoardFilterChanged;
        UpdateNowButton.Click += OnUpdateNowClick;

        StatsPanelToggle.Click += OnStatsPanelToggled;
        SettingsButton.Click += OnMenuSettings;
        HideToolbarButton.Click += OnHideToolbarClick;
        OpenLayoutButton.Click += OnMenuFileOpenLayout;
        SkinSelector.SelectionChanged += OnSkinSelectorChanged;
        ResetButton.Click += OnResetClick;
        ClearRamButton.Click += OnClearRamClick;
        TurboToggle.Click += OnTurboToggled;
        PauseToggle.Click += OnPauseToggled;
        AutoplayToggle.Click += OnAutoplayToggled;
        SoundToggle.Click += OnSoundToggled;
        EditModeToggle.Click += OnEditModeToggled;
        SaveLayoutButton.Click += OnMenuFileSave;
        SnapToGuidesToggle.Click += OnSnapToGuidesToggled;
        SnapToGridToggle.Click += OnSnapToGridToggled;
        ZoomSlider.ValueChanged += OnZoomSliderChanged;
        ZoomResetButton.Click += OnZoomResetClick;
        ZoomOutButton.Click += OnZoomOutClick;
        ZoomNumberBox.ValueChanged += OnZoomNumberChanged;
        ZoomInButton.Click += OnZoomInClick;
        MenuExtractLamp.Click += OnExtractLampClick;
        MenuExtractButton.Click += OnExtractButtonClick;
        MenuExtractImage.Click += OnExtractImageClick;

        MenuHelpContents.Click += OnMenuHelpContents;
        MenuHelpShortcuts.Click += OnMenuHelpShortcuts;
        MenuHelpCheckUpdates.Click += OnMenuHelpCheckUpdates;
        MenuHelpAbout.Click += OnMenuHelpAbout;

        MenuTurbo.Click += OnMenuDeveloperTurbo;
        MenuSoakTest.Click += OnMenuDeveloperSoakTest;
        MenuDumpRam.Click += OnMenuDeveloperDumpRam;
        MenuFactoryResetLayouts.Click += OnMenuDeveloperFactoryResetLayouts;
        MenuLogging.Click += OnMenuDeveloperLogging;

        MenuManageCabinetStyles.Click += OnMenuManageCabinetStyles;
        MenuCabinetDoorsKeys.Click += OnMenuCabinetDoorsKeys;
        MenuCabinetPlugsSwitches.Click += OnMenuCabinetPlugsSwitches;
        MenuCabinetKeyMapping.Click += OnMenuCabinetKeyMapping;
        MenuCabinetMachineInfo.Click += OnMenuCabinetMachineInfo;
        MenuCabinetAddStation.Click += OnMenuCabinetAddStation;
        MenuCabinetRemoveStation.Click += OnMenuCabinetRemoveStation;

        MenuPause.Click += OnMenuMachinePause;
        MenuMachineReset.Click += OnMenuMachineReset;
        MenuMachineClearRam.Click += OnMenuMachineClearRam;
        MenuAutoplay.Click += OnMenuAutoplayToggled;
        MenuSound.Click += OnMenuMachineSound;
        MenuSnapshots.Click += OnMenuMachineSnapshots;
        MenuRewind.Click += OnMenuMachineRewind;
        MenuShowBatteryFile.Click += OnMenuMachineShowBatteryFile;

        MenuEditMode.Click += OnMenuViewEditMode;
        MenuShowToolbar.Click += OnMenuViewToolbar;
        MenuStatsPanel.Click += OnMenuViewStatsPanel;
        MenuLampMatrix.Click += OnMenuViewLampMatrix;
        MenuSidePanel.Click += OnMenuViewSidePanel;
        MenuStationOutlines.Click += OnMenuViewStationOutlines;
        MenuFullscreen.Click += OnMenuViewFullscreen;
        MenuDesktopMachine.Click += OnMenuViewDesktopMachine;
        MenuAlwaysOnTop.Click += OnMenuViewAlwaysOnTop;
        MenuArcade.Click += OnMenuViewArcade;
        foreach (MenuFlyoutItem zoomLevel in MenuZoomLevels)
        {
            zoomLevel.Click += OnMenuViewZoomLevel;
        }
        MenuZoomReset.Click += OnMenuViewZoomReset;

        MenuBringToFront.Click += OnMenuArrangeBringToFront;
        MenuBringForward.Click += OnMenuArrangeBringForward;
        MenuSendBackward.Click += OnMenuArrangeSendBackward;
        MenuSendToBack.Click += OnMenuArrangeSendToBack;
        MenuGroup.Click += OnMenuArrangeGroup;
        MenuUngroup.Click += OnMenuArrangeUngroup;
        MenuDistributeHorizontally.Click += OnMenuArrangeDistributeHorizontally;
        MenuDistributeVertically.Click += OnMenuArrangeDistributeVertically;
        MenuAlignLeft.Click += OnMenuArrangeAlignLeft;
        MenuAlignCentre.Click += OnMenuArrangeAlignCentre;
        MenuAlignRight.Click += OnMenuArrangeAlignRight;
        MenuAlignTop.Click += OnMenuArrangeAlignTop;
        MenuAlignMiddle.Click += OnMenuArrangeAlignMiddle;
        MenuAlignBottom.Click += OnMenuArrangeAlignBottom;

        foreach (MenuFlyoutItem insertElement in MenuInsertElements)
        {
            insertElement.Click += OnMenuInsertElement;
        }
        MenuInsertBackground.Click += OnMenuInsertElement;
        MenuAddLampFromSprites.Click += OnMenuAddLampFromSprites;
        MenuAddButtonFromSprites.Click += OnMenuAddButtonFromSprites;

        MenuUndo.Click += OnMenuEditUndo;
        MenuRedo.Click += OnMenuEditRedo;
        MenuCut.Click += OnMenuEditCut;
        MenuCopy.Click += OnMenuEditCopy;
        MenuCopyFormat.Click += OnMenuEditCopyFormat;
        MenuPaste.Click += OnMenuEditPaste;
        MenuPasteFormat.Click += OnMenuEditPasteFormat;
        MenuDuplicate.Click += OnMenuEditDuplicate;
        MenuDelete.Click += OnMenuEditDelete;
        MenuSelectAll.Click += OnMenuEditSelectAll;
        MenuLockSelection.Click += OnMenuEditLockSelection;
        MenuReelSymbols.Click += OnMenuEditReelSymbols;

        MenuFileNewLayout.Click += OnMenuFileNewLayout;
        MenuFileNewLinkedCabinet.Click += OnMenuFileNewLinkedCabinet;
        MenuFileOpenLayout.Click += OnMenuFileOpenLayout;
        MenuFileOpenRom.Click += OnMenuFileOpenRom;
        MenuFileBrowseMachines.Click += OnMenuFileBrowseMachines;
        MenuFileCloseLayout.Click += OnMenuFileCloseLayout;
        MenuFileImportSkin.Click += OnMenuFileImportSkin;
        MenuFileSave.Click += OnMenuFileSave;
        MenuFileSaveAs.Click += OnMenuFileSaveAs;
        MenuFileRevert.Click += OnMenuFileRevert;
        MenuFileSettings.Click += OnMenuSettings;
        MenuFileExit.Click += OnMenuFileExit;
    }
}
