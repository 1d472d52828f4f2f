/*
 * Builds the emulator host and cabinet view in its constructor, then runs a 33 ms timer that pulls
 * snapshots from the host and pushes them into the display and status bar. The left toolbar is
 * laid out by measuring each command's width and moving whatever does not fit into an overflow
 * drawer. It is rebuilt only when the pattern of shown, overflowed and hidden commands changes.
 * Update checks run at launch and hourly; they refresh published corrections, offer a newer
 * release on the shared notice bar and stage its download for the next launch. The zoom controls
 * mirror the cabinet's zoom percent behind a sync flag, and closing the window tears everything
 * down exactly once.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.UI.Xaml.Automation;
using System.IO;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Dalvidex.Core.Content;
using Dalvidex.Core.Programs;
using Dalvidex.Core.Reels;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.Layout.Modes;
using Dalvidex.WinUI.Controls;
using Dalvidex.WinUI.Updates;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    private readonly List<Process> _arcadeProcesses = [];
    private readonly List<LayoutElement> _clipboard = [];
    private ExtractedKind _extractKind = ExtractedKind.Lamp;
    private readonly FormatPainter _formatPainter = new();
    private readonly List<Microsoft.UI.Xaml.Shapes.Path> _gridLines = [];
    private readonly List<HashSet<string>> _groups = [];
    private readonly List<Rectangle> _groupOutlines = [];
    private readonly List<Line> _guideLines = [];
    private readonly Dictionary<InsertElementKind, Grid> _insertToolHosts = [];
    private readonly EditActionStack _undo = new(50);

    private readonly Dictionary<ResizeGrip, CursorHandle> _grips = [];
    private List<(string Id, LayoutElement Element)> _resizeBefore = [];
    private readonly List<string> _selected = [];
    /// <summary>
    /// Element ids are compared case-sensitively, so ids differing only in case get separate
    /// adorners.
    /// </summary>
    private readonly Dictionary<string, Rectangle> _adorners = new(StringComparer.Ordinal);
    private List<(string Id, LayoutElement Element)> _dragBefore = [];
    private List<(string Id, LayoutElement Element)> _nudgeBefore = [];

    // Hardware sources the player is physically holding, keyed by the device
    // identity as well as the slot, so a hand still on another peripheral
    // cannot release this one's input. The timestamp is refreshed while the
    // repeat arrives so an emulator or UI stall cannot read as release.
    private readonly Dictionary<VirtualKey, (int Board, DateTime At)> _heldKeys = [];
    /// <summary>
    /// A set, so one input and board pair is recorded as held at most once however many presses
    /// arrive.
    /// </summary>
    private readonly HashSet<(string Input, int Board)> _pointerHeldInputs = [];
    private readonly List<int> _playerBoards = [];

    /// <summary>Optional cabinet launch window/scene/simulation override.</summary>
    private CabinetModeRequest _modeRequest = CabinetModeRequest.None;
    /// <summary>Artwork extracted from the bundle selected at Open (cabinet-rendered
    /// element id -> decoded bitmap); empty means place holders.</summary>
    private IReadOnlyDictionary<string, BitmapImage> _layoutArtwork = NoArtwork;
    /// <summary>Replacement artwork PNG bytes extracted from the bundle, keyed by
    /// AssetReference (case-insensitive) for the designer's Arts library.</summary>
    private Dictionary<string, byte[]>? _layoutAssets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The constructor passes this to SetStatus only after ReportLegacyCalibration has run, so any
    /// value stored here before then is what the status bar first shows.
    /// </summary>
    private string _calibrationNotice = "Reel strips aligned to the ROM's own tables";

    /// <summary>Stats dialogs open on the known stations, one per board; formats
    /// without an identified user board claim stations as their games first
    /// query them. <see cref="_stationStatsKey"/> remembers the sizing so a bank
    /// change rebuilds them even when the count stays the same.</summary>
    private readonly List<StatsPanel> _stationStatsPanels = [];
    private readonly List<int> _stationStatsBoards = [];
    private int _selectedStatsBoard = -1;
    private string _stationStatsKey = string.Empty;
    /// <summary>The battery the cabinet panel attaches to once the host has rebound to it.</summary>
    private string? _statsRebindBatteryPath;
    private readonly List<int> _autoplayStations = [];
    /// <summary>
    /// The full toolbar in its fixed order, separators included; CommandsToOverflow and
    /// RebuildToolbar both walk this list, so it decides order whichever panel currently holds an
    /// item.
    /// </summary>
    private readonly List<FrameworkElement> _toolbarCanonicalItems = [];
    /// <summary>
    /// ToolbarLayoutChanged builds its signature over this list, one character per command, so its
    /// order must stay stable between calls.
    /// </summary>
    private readonly List<FrameworkElement> _toolbarCommands = [];
    /// <summary>
    /// When an entry exists it overrides the element's live Visibility in IsToolbarCommandWanted;
    /// RebuildToolbar rewrites Visibility itself, so the live value alone would only echo the
    /// previous layout.
    /// </summary>
    private readonly Dictionary<FrameworkElement, bool> _toolbarModeVisibility = [];
    /// <summary>
    /// Keeps the last positive width seen for each element, so a command that moved into the drawer
    /// or was collapsed still has its strip width for budgeting.
    /// </summary>
    private readonly Dictionary<FrameworkElement, double> _toolbarMeasuredWidths = [];
    /// <summary>
    /// Starts empty, so the first layout that has at least one command always counts as a change
    /// and triggers a rebuild.
    /// </summary>
    private string _toolbarOverflowSignature = string.Empty;

    private double _appliedChromeScale = 1.0;
    private readonly DispatcherTimer _refreshTimer = new();
    /// <summary>
    /// Keyed by bare file name with ordinal comparison; required asset names must match the file's
    /// case exactly to be found.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _symbolImages = new(StringComparer.Ordinal);

    public MainWindow()
    {
        // Settings must load first because the startup plan is resolved from them on the next
        // lines.
        _settings = LoadSettings();
        // The corrections are installed before the startup plan reads its bundle and before
        // anything loads the program records, so both are corrected as they are read.
        LoadPublishedCorrections();
        _modeRequest = CabinetModeArguments.Parse(Environment.GetCommandLineArgs().Skip(1));
        _startup = StartupPlan.Resolve(_settings);
        CrashBreadcrumb.SetLoadedLayout(_startup.Profile.Name);
        // Runs before CabinetClaim.Take below, so the sweep of the scratch directory happens
        // before this window takes its own claim on the battery and machine state paths.
        CabinetClaim.SweepStaleScratch(DalvidexStorage.ScratchDirectory);
        _host = new EmulatorHost(
            _startup.Profile,
            CabinetClaim.Take(_startup.Profile.BatteryPath, _startup.Profile.MachineStatePath));
        // A machine counts as open only when the profile has a non-empty ROM path; this flag later
        // decides whether the refresh timer and host start and whether a scratch session is
        // applied.
        _machineOpen = _host.Profile.RomPath.Length != 0;
        // The named XAML elements used by every call below exist only after this runs.
        InitializeComponent();
        ComposeWindow();
        Instance = this;
        _lampOnText = ResourceBrush("LampOnTextBrush");
        _buttonOff = ResourceBrush("CabinetSurfaceRaisedBrush");
        _buttonBorder = ResourceBrush("CabinetBorderBrush");
        _buttonText = ResourceBrush("CabinetTextBrush");
        _primaryButtonOff = ResourceBrush("CabinetAccentSoftBrush");
        _primaryButtonBorder = ResourceBrush("CabinetAccentBrush");
        // Must load before LoadSymbolImages, because RequiredSymbolAssets enumerates this
        // library's programs to find missing bitmaps.
        _reelLibrary = ReelStripLibrary.Load(
            System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Reels", "reel-strips.json"));
        LoadSymbolImages();
        ReportLegacyCalibration();
        // Uses BuildVersion, which prefers the informational version over the plain assembly
        // version.
        LayoutBundleWriter.GeneratorStamp = $"DALVIDEX {BuildVersion}";
        ConfigureWindow();
        InstallAspectRatioConstraint();
        RegisterSettings();
        RegisterStatsPanel();
        RegisterCabinetLayoutHandlers();
        InitialiseEditor();
        InitialiseZoomChrome();
        ApplyStartupPlan();
        InitialiseFileDrop();
        RegisterCabinetInputHandlers();
        RegisterAccelerators();
        UpdateRomIdentity();
        // Only a running machine has reel strips to report on; without one the start-up notice
        // ApplyStartupPlan showed stays in the status bar.
        if (_machineOpen)
        {
            SetStatus(_calibrationNotice);
        }
        ApplyLaunchMode();
        ApplyScratchSession(_machineOpen && _host.IsScratchSession);
        RegisterUpdateChecks();
        Activated += OnWindowActivated;
        Closed += OnWindowClosed;
        // 33 ms gives roughly 30 display refreshes a second.
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(33);
        _refreshTimer.Tick += OnRefreshTick;
        // The timer starts before the host, which is harmless: a tick returns early until the host
        // can supply a snapshot.
        if (_machineOpen)
        {
            _refreshTimer.Start();
            _host.Start();
        }
    }

    /// <summary>
    /// Set just after InitializeComponent and cleared to null at the end of OnWindowClosed.
    /// </summary>
    internal static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Looks in the build output's Assets/Reels first, then the repository's assets/reels, and uses
    /// only the first that exists. Every .bmp there is loaded under its file name. When no folder
    /// or no bitmap is found it returns silently. When some are present but a required one is
    /// missing, a repository checkout throws, which aborts the constructor; otherwise the failure
    /// is logged and the window opens without those symbols.
    /// </summary>
    private void LoadSymbolImages()
    {
        string? repositoryRoot = CabinetProfileFactory.RepositoryRoot();
        string?[] candidates =
        [
            System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Reels"),
            repositoryRoot is null ? null : System.IO.Path.Combine(repositoryRoot, "assets", "reels"),
        ];
        string? folder = candidates.FirstOrDefault(candidate => candidate is not null && Directory.Exists(candidate));
        if (folder is null)
        {
            return;
        }

        foreach (string file in Directory.EnumerateFiles(folder, "*.bmp"))
        {
            _symbolImages.TryAdd(
                System.IO.Path.GetFileName(file),
                new BitmapImage(new Uri(System.IO.Path.GetFullPath(file))));
        }
        if (_symbolImages.Count == 0)
        {
            return;
        }

        // ContainsKey uses the ordinal comparer, so an asset named with different case from its
        // file counts as missing; sorting only makes the message order stable.
        string[] missing = RequiredSymbolAssets()
            .Where(asset => !_symbolImages.ContainsKey(asset))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (missing.Length == 0)
        {
            return;
        }

        // The exception's file name is the first missing asset after sorting, joined onto the
        // searched folder.
        var failure = new FileNotFoundException(
            "Reel symbol bitmap(s) not copied to the output: " + string.Join(", ", missing),
            System.IO.Path.Combine(folder, missing[0]));
        if (CabinetProfileFactory.RepositoryRoot() is not null)
        {
            throw failure;
        }
        LoadFailureLog.Record("symbol-assets", folder, failure);
    }

    /// <summary>
    /// Yields the asset of each distinct symbol on each reel of every library program, then every
    /// symbol definition of stored program records. Distinct applies within one reel only, so the
    /// same asset can be yielded again from other reels or programs.
    /// </summary>
    private IEnumerable<string> RequiredSymbolAssets()
    {
        foreach (ReelStripCatalog program in _reelLibrary.Programs)
        {
            foreach (ReelStripDefinition reel in program.Reels)
            {
                foreach (string symbol in reel.Symbols.Distinct(StringComparer.Ordinal))
                {
                    // The asset is resolved through the program with the reel's ROM index, so one
                    // symbol name can map to different files on different reels.
                    yield return program.GetSymbol(reel.RomReelIndex, symbol).Asset;
                }
            }
        }

        foreach (ProgramRecord record in ProgramRecordStore.Default.All())
        {
            ProgramReelStripTable? strips = record.Strips;
            // Records without a strip table contribute no assets.
            if (strips is not null)
            {
                foreach (ProgramReelSymbolDefinition definition in strips.Symbols)
                {
                    yield return definition.Asset;
                }
            }
        }
    }

    private void OnRefreshTick(object? sender, object e)
    {
        // The heartbeat is recorded on every tick, even when no snapshot is ready, so a stalled
        // host is still distinguishable from a stalled UI thread.
        CrashBreadcrumb.UiBeat();
        if (!_host.TryGetSnapshot(out CabinetSnapshot? snapshot) || snapshot is null)
        {
            return;
        }
        UpdateStatusBar(snapshot);
        VfdText.Text = snapshot.VfdText;
        // The accessible name is rewritten together with the text so screen readers announce the
        // current display, not a stale one.
        AutomationProperties.SetName(VfdText, "Cabinet VFD display " + snapshot.VfdText);
        DisplayText.Text = snapshot.DisplayText;
        Cabinet.Update(snapshot);
        // These reports run after Cabinet.Update, so anything they show follows the frame just
        // drawn.
        ReportRamDump();
        ReportRewindResult();
        ReportAutoplayStop();
        ApplyRewindAvailability();
    }

    private void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        // Focus goes to the root grid so keyboard input reaches the cabinet handlers before the
        // user clicks anything.
        RootGrid.Focus(FocusState.Programmatic);
        AttachIslandKeyboard();
        // The returned task is not awaited, so Loaded finishes without waiting for the recovery
        // offer.
        OfferRecoveryAsync();
    }

    /// <summary>
    /// Does nothing until overflow handling is ready and the group has a real width. Example: a
    /// 416-wide group gives a budget of 400; with 48-wide commands and no separators the first pass
    /// fits 8 (384). Because something overflowed, the drawer button needs room too, so a second
    /// pass runs with 352 and fits 7 (336), overflowing the eighth onward. The toolbar is rebuilt
    /// only if that result changes the signature.
    /// </summary>
    private void RefreshToolbarOverflow()
    {
        if (!_toolbarOverflowReady
            || LeftToolbarGroup.ActualWidth <= 0)
        {
            return;
        }

        CacheToolbarWidths();
        double budget = LeftToolbarGroup.ActualWidth - 16.0;
        var overflow = CommandsToOverflow(budget);
        if (overflow.Count > 0)
        {
            overflow = CommandsToOverflow(budget - WidthOf(ToolbarOverflowButton, 48.0));
        }
        if (!ToolbarLayoutChanged(overflow))
        {
            return;
        }
        RebuildToolbar(overflow);
    }

    private void CacheToolbarWidths()
    {
        // Only children currently on the strip with a positive width are measured; collapsed or
        // drawer items keep their earlier measurement.
        foreach (FrameworkElement element in LeftCommandStrip.Children.OfType<FrameworkElement>())
        {
            if (element.ActualWidth > 0)
            {
                _toolbarMeasuredWidths[element] = element.ActualWidth;
            }
        }
    }

    /// <summary>
    /// Returns the cached width first, then the live width (caching it), and only then the
    /// fallback, so an element that has never been laid out is budgeted at the fallback.
    /// </summary>
    private double WidthOf(FrameworkElement element, double fallback)
    {
        if (_toolbarMeasuredWidths.TryGetValue(element, out double measured) && measured > 0)
        {
            return measured;
        }
        if (element.ActualWidth > 0)
        {
            _toolbarMeasuredWidths[element] = element.ActualWidth;
            return element.ActualWidth;
        }
        return fallback;
    }

    private double ToolbarCommandWidth(FrameworkElement command)
        => WidthOf(
            command,
            command is DropDownButton
                ? ToolbarDropDownFallbackWidth
                : 48.0);

    /// <summary>
    /// Only AppBarButton and AppBarToggleButton can move into the drawer; any other command stays
    /// on the strip even when over budget.
    /// </summary>
    private static bool CanOverflowToolbarCommand(FrameworkElement command)
        => command is AppBarButton or AppBarToggleButton;

    /// <summary>
    /// An explicit entry in the mode-visibility map wins; without one, the element's current
    /// Visibility decides.
    /// </summary>
    private bool IsToolbarCommandWanted(FrameworkElement command)
        => _toolbarModeVisibility.TryGetValue(command, out bool wanted)
            ? wanted
            : command.Visibility == Visibility.Visible;

    /// <summary>
    /// Walks the canonical items in order, charging each wanted command plus any pending separator
    /// width against the budget. Once one overflowable command fails to fit, every later
    /// overflowable command overflows too, even narrower ones, so the drawer keeps toolbar order.
    /// Example: budget 100, A 48, a separator 4, B 48, C 40: A uses 48, B costs 52 and reaches
    /// exactly 100, C would make 140 and overflows.
    /// </summary>
    private HashSet<FrameworkElement> CommandsToOverflow(double budget)
    {
        var overflow = new HashSet<FrameworkElement>();
        double used = 0;
        bool shownBarEmpty = true;
        bool forceOverflow = false;
        double pendingSeparatorWidth = 0;

        foreach (FrameworkElement item in _toolbarCanonicalItems)
        {
            if (item is AppBarSeparator)
            {
                // A separator before any shown command costs nothing, matching RebuildToolbar,
                // which never places a leading separator.
                pendingSeparatorWidth = shownBarEmpty
                    ? 0
                    : WidthOf(item, ToolbarSeparatorFallbackWidth);
                continue;
            }
            if (!IsToolbarCommandWanted(item))
            {
                continue;
            }

            if (forceOverflow && CanOverflowToolbarCommand(item))
            {
                overflow.Add(item);
                continue;
            }

            double width = pendingSeparatorWidth + ToolbarCommandWidth(item);
            // A command that cannot overflow is always counted as shown, so used can exceed the
            // budget.
            if (used + width <= budget || !CanOverflowToolbarCommand(item))
            {
                used += width;
                shownBarEmpty = false;
                pendingSeparatorWidth = 0;
            }
            else
            {
                forceOverflow = true;
                overflow.Add(item);
            }
        }

        return overflow;
    }

    /// <summary>
    /// Encodes each command as h (not wanted), o (overflow) or s (shown), e.g. "ssoh". Storing the
    /// new signature is a side effect, so a second call with the same result returns false.
    /// </summary>
    private bool ToolbarLayoutChanged(IReadOnlySet<FrameworkElement> overflow)
    {
        var signature = new System.Text.StringBuilder(_toolbarCommands.Count);
        foreach (FrameworkElement command in _toolbarCommands)
        {
            signature.Append(!IsToolbarCommandWanted(command)
                ? 'h'
                : overflow.Contains(command)
                    ? 'o'
                    : 's');
        }

        string next = signature.ToString();
        if (next == _toolbarOverflowSignature)
        {
            return false;
        }
        _toolbarOverflowSignature = next;
        return true;
    }

    /// <summary>
    /// Clears both panels and re-adds items in canonical order. Separators go on the strip only
    /// between shown commands and never into the drawer. Unwanted items are collapsed and left in
    /// neither panel. The writing flag is reset in finally even if adding a child throws.
    /// </summary>
    private void RebuildToolbar(IReadOnlySet<FrameworkElement> overflow)
    {
        _toolbarOverflowWritingVisibility = true;
        try
        {
            LeftCommandStrip.Children.Clear();
            ToolbarOverflowPanel.Children.Clear();
            bool hasShownCommand = false;
            AppBarSeparator? pendingSeparator = null;

            foreach (FrameworkElement item in _toolbarCanonicalItems)
            {
                if (item is AppBarSeparator separator)
                {
                    // A separator seen before any shown command is dropped, and of consecutive
                    // separators only the last is kept, so the strip never starts with or doubles
                    // a separator.
                    pendingSeparator = hasShownCommand ? separator : null;
                    continue;
                }
                if (!IsToolbarCommandWanted(item))
                {
                    SetToolbarDrawerLabel(item, false);
                    item.Visibility = Visibility.Collapsed;
                    continue;
                }

                if (overflow.Contains(item))
                {
                    SetToolbarDrawerLabel(item, true);
                    item.Visibility = Visibility.Visible;
                    ToolbarOverflowPanel.Children.Add(item);
                    continue;
                }

                if (pendingSeparator is not null)
                {
                    LeftCommandStrip.Children.Add(pendingSeparator);
                    pendingSeparator = null;
                }
                SetToolbarDrawerLabel(item, false);
                item.Visibility = Visibility.Visible;
                LeftCommandStrip.Children.Add(item);
                hasShownCommand = true;
            }
            // The drawer button is shown only when at least one command overflowed.
            ToolbarOverflowButton.Visibility = overflow.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        finally
        {
            _toolbarOverflowWritingVisibility = false;
        }
    }

    /// <summary>
    /// Commands in the drawer show their labels; on the strip labels collapse to icon only. Other
    /// element types are left unchanged.
    /// </summary>
    private static void SetToolbarDrawerLabel(FrameworkElement command, bool inDrawer)
    {
        var position = inDrawer
            ? CommandBarLabelPosition.Default
            : CommandBarLabelPosition.Collapsed;
        if (command is AppBarButton button)
        {
            button.LabelPosition = position;
        }
        else if (command is AppBarToggleButton toggle)
        {
            toggle.LabelPosition = position;
        }
    }

    /// <summary>
    /// Installs the table read from the layouts folder when published corrections are enabled, and
    /// installs null otherwise; load problems are only traced as warnings. The constructor runs
    /// this before StartupPlan.Resolve reads the bundle it was launched on.
    /// </summary>
    private void LoadPublishedCorrections()
    {
        ContentHotfixTable.Install(_settings.UsePublishedCorrections
            ? ContentHotfixTable.TryLoadFrom(
                LayoutsFolder,
                message => Trace.TraceWarning(message))
            : null);
    }

    /// <summary>
    /// Stays silent when nothing was applied, in chromeless mode, or once an update is on offer,
    /// since that offer uses the same notice bar.
    /// </summary>
    private void ReportLayoutCorrections(ContentHotfixResult hotfix)
    {
        if (!hotfix.Any || IsChromeless || _offeredUpdate is not null)
        {
            return;
        }

        // Applied of 1 reads "value"; any other count reads "values".
        string value = hotfix.Applied == 1 ? "value" : "values";
        NoticeBar.Title = "This machine was corrected as it loaded";
        NoticeBar.Message = $"A published correction put right {hotfix.Applied} {value} " +
            $"in this machine ({hotfix.Fingerprint}). Your own file is untouched; " +
            "saving the machine would keep the corrected values.";
        NoticeBar.Severity = InfoBarSeverity.Informational;
        NoticeBar.IsClosable = true;
        // The update button belongs to the update offer, so it is hidden while the bar shows a
        // correction notice.
        UpdateNowButton.Visibility = Visibility.Collapsed;
        NoticeBar.IsOpen = true;
    }

    private void RegisterUpdateChecks()
    {
        // Arcade chromeless and kiosk modes never check, and no hourly timer is created.
        if (_arcadeChromeless || _kioskMode)
        {
            return;
        }
        // The founding decision: every launch may look for a newer version, so
        // the first look is not deferred to the hourly tick.
        _ = MaybeAutoCheckForUpdatesAsync();
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        // Each tick discards the task; overlapping ticks are turned away by the in-progress flags.
        _updateTimer.Tick += (_, _) => _ = MaybeAutoCheckForUpdatesAsync();
        _updateTimer.Start();
    }

    internal async Task MaybeAutoCheckForUpdatesAsync()
    {
        if (_updateCheckInProgress
            || _updateApplyInProgress
            || _arcadeChromeless
            || _kioskMode)
        {
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Auto-checks count as enabled when either updates or published corrections are switched
        // on.
        if (!UpdatePolicy.ShouldAutoCheck(
                _settings.CheckForUpdatesAutomatically
                    || _settings.UsePublishedCorrections,
                now,
                _settings.LastUpdateCheckUtc))
        {
            return;
        }
        // The time is stored and saved before fetching, so a failed check still counts as the last
        // one and waits for the policy interval before retrying.
        _settings.LastUpdateCheckUtc = now;
        SaveSettings();
        await CheckForUpdatesAsync(reportOutcome: false);
    }

    /// <summary>
    /// A manual check also resets the last-check time, so the next automatic check waits a full
    /// interval from now.
    /// </summary>
    private async void OnMenuHelpCheckUpdates(object sender, RoutedEventArgs e)
    {
        if (_updateCheckInProgress || _updateApplyInProgress)
        {
            await ShowUpdateOutcomeAsync("Check for Updates", "An update check is already running.");
            return;
        }
        _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
        SaveSettings();
        await CheckForUpdatesAsync(reportOutcome: true);
    }

    /// <summary>
    /// One pass: fetch the manifest, optionally refresh corrections, then either report up to date
    /// or offer the update. reportOutcome chooses between dialogs and a silent run. The in-progress
    /// flag is cleared in finally, including on exceptions.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool reportOutcome)
    {
        _updateCheckInProgress = true;
        try
        {
            if (reportOutcome)
            {
                SetStatus("Checking for updates...");
            }
            UpdateManifest? manifest = await UpdateChecker.FetchManifestAsync();
            if (manifest is null)
            {
                if (reportOutcome)
                {
                    await ShowUpdateOutcomeAsync("Check for Updates", "DALVIDEX could not obtain verified update information. Check the connection and try again later.");
                    SetStatus("No verified update information was available.");
                }
                return;
            }

            // The && short-circuits, so corrections are not refreshed at all while they are
            // disabled.
            bool corrected = _settings.UsePublishedCorrections
                && await UpdateChecker.TryRefreshHotfixesAsync(manifest, LayoutsFolder);
            if (!UpdatePolicy.ShouldOfferUpdate(
                    AppVersionInfo.IsPublicRelease,
                    AppVersionInfo.InstalledVersion,
                    manifest.Version))
            {
                if (reportOutcome)
                {
                    await ShowUpdateOutcomeAsync("Check for Updates", UpToDateMessage(corrected));
                    SetStatus(corrected ? "Published corrections were updated." : "DALVIDEX is up to date.");
                }
                else if (corrected)
                {
                    SetStatus("Published corrections were updated.");
                }
                return;
            }

            OfferUpdate(manifest, corrected);
            if (reportOutcome)
            {
                // Awaited while the check flag is still set, so no automatic check can start while
                // the user answers the prompt.
                await PromptAndApplyUpdateAsync();
            }
        }
        finally
        {
            _updateCheckInProgress = false;
        }
    }

    /// <summary>
    /// Non-public builds get a different message, because the published version comparison does not
    /// describe them.
    /// </summary>
    private string UpToDateMessage(bool corrected)
    {
        string version = AppVersionInfo.InstalledVersion;
        string correctionText = corrected
            ? "\n\nPublished corrections were updated. They apply to each machine the next time it is opened."
            : string.Empty;
        if (!AppVersionInfo.IsPublicRelease)
        {
            return "This is a development or private build, so it updates from your own deploy rather than from the published release." + correctionText;
        }
        return "You are up to date.\n\nDALVIDEX " + version + " is the latest release." + correctionText;
    }

    /// <summary>
    /// The manifest is stored even in chromeless mode, where the bar stays closed; once it is set,
    /// ReportLayoutCorrections no longer uses the bar.
    /// </summary>
    private void OfferUpdate(UpdateManifest manifest, bool corrected)
    {
        _offeredUpdate = manifest;
        NoticeBar.Title = "DALVIDEX " + manifest.Version + " is available";
        NoticeBar.Message = corrected
            ? ReleaseNoteLine(manifest.Notes) + " Published corrections were also updated."
            : ReleaseNoteLine(manifest.Notes);
        NoticeBar.Severity = InfoBarSeverity.Informational;
        NoticeBar.IsClosable = true;
        UpdateNowButton.Visibility = Visibility.Visible;
        UpdateNowButton.IsEnabled = true;
        NoticeBar.IsOpen = !IsChromeless;
    }

    private async void OnUpdateNowClick(object sender, RoutedEventArgs e)
        => await PromptAndApplyUpdateAsync();

    private async Task PromptAndApplyUpdateAsync()
    {
        // Read once into a local so the rest of this method works on one manifest even if the
        // field changes during the awaits.
        UpdateManifest? offered = _offeredUpdate;
        if (offered is null || _updateApplyInProgress)
        {
            return;
        }
        NoticeBar.IsOpen = false;
        string notesLine = ReleaseNoteLine(offered.Notes);
        var dialog = new ContentDialog
        {
            Title = "Update DALVIDEX " + AppVersionInfo.InstalledVersion + " to " + offered.Version + "?",
            Content = "This downloads the new release and asks you to restart.\n\n"
                + "Update takes effect the next time DALVIDEX opens; the launcher runs the new build until then." + notesLine
                + "\n\nNothing of yours is touched: machine state, settings, and layouts stay exactly as they are.",
            PrimaryButtonText = "Update and Restart",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        _updateApplyInProgress = true;
        try
        {
            UpdateNowButton.IsEnabled = false;
            // Progress<T> raises its callback on the context it was created on, here the UI
            // thread, so SetStatus is safe; e.g. 0.426 shows 43%.
            var progress = new Progress<double>(fraction =>
            {
                SetStatus("Downloading update " + (int)Math.Round(fraction * 100) + "%...");
            });
            UpdateApplyResult result = await UpdateChecker.DownloadAndStageAsync(offered, progress);
            if (result.Outcome == UpdateApplyOutcome.Failed)
            {
                // The offer stays stored and the button re-enabled, so the user can retry after a
                // failure.
                SetStatus("Update download failed; DALVIDEX is unchanged.");
                UpdateNowButton.IsEnabled = true;
                await ShowUpdateOutcomeAsync(
                    "Update",
                    "DALVIDEX could not install this update, and nothing was changed.\n\n" + result.Detail);
                return;
            }
            SetStatus(result.Outcome == UpdateApplyOutcome.CorrectionOnly
                ? "Published corrections were updated."
                : "Update ready; DALVIDEX will use it on the next launch.");
            // The button is hidden only after a successful stage, so the same release cannot be
            // staged twice from it.
            UpdateNowButton.Visibility = Visibility.Collapsed;
            await ShowUpdateOutcomeAsync(
                "Update ready",
                result.Outcome == UpdateApplyOutcome.CorrectionOnly
                    ? "Published corrections were updated. They apply to each machine the next time it is opened."
                    : "DALVIDEX " + result.InstalledVersion + " is ready. The current DALVIDEX build will not be replaced while this window is open.\n\n"
                    + "Close DALVIDEX and open it again; the launcher runs the new build from then on. "
                    + "Layouts, settings, saved machine and overlay files are not changed by this update.");
        }
        finally
        {
            _updateApplyInProgress = false;
        }
    }

    private async Task ShowUpdateOutcomeAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Shows the release's own note (its first meaningful line) rather than a
    /// static sentence: the operator sees what changed, in this release's words.
    /// </summary>
    private static string ReleaseNoteLine(string notes)
    {
        if (!string.IsNullOrWhiteSpace(notes))
        {
            foreach (string line in notes.Split('\r', '\n'))
            {
                string cleaned = line.Trim();
                if (cleaned.Length == 0 || cleaned.StartsWith('#'))
                {
                    continue;
                }
                cleaned = cleaned.TrimStart('-', '*', ' ');
                return cleaned.Length > 180 ? cleaned[..177] + "..." : cleaned;
            }
        }
        return "A newer release has been published.";
    }

    /// <summary>
    /// Prefers the informational version, then the assembly version, then "unknown".
    /// </summary>
    private static string BuildVersion
    {
        get
        {
            string? informational = typeof(MainWindow).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return informational ?? typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unknown";
        }
    }

    /// <summary>
    /// The _closed guard makes teardown run once. Timers stop first so no tick reaches the host
    /// during teardown. Placement is captured before the host goes away, held inputs are released
    /// while the host still exists, and the clean-exit mark comes last.
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        if (_closed)
        {
            return;
        }
        _closed = true;
        UninstallAspectRatioConstraint();
        _refreshTimer.Stop();
        _updateTimer?.Stop();
        _autosaveTimer?.Stop();
        StopLampIdentify();
        DeleteAutosave();
        ReleaseStatsPanel();
        if (_desktopMachine)
        {
            CaptureDesktopMachinePlacement();
        }
        CaptureAndSaveWindowPlacement();
        ReleaseHeldInputs();
        _host.Dispose();
        LogManager.Shutdown();
        CrashBreadcrumb.MarkCleanExit();
        Instance = null;
    }

    /// <summary>
    /// The direct cast throws InvalidCastException if the resource exists but is not a
    /// SolidColorBrush.
    /// </summary>
    private SolidColorBrush ResourceBrush(string key)
        => (SolidColorBrush)Application.Current.Resources[key]!;

    /// <summary>
    /// At 2× zoom this gives 0.5; any zoom below 1 is clamped, so the scale never exceeds 1.0.
    /// </summary>
    private double EditorChromeScale
        => 1.0 / Math.Max(1.0, Cabinet.UserZoom);

    /// <summary>
    /// Ctrl+0 resets the cabinet zoom; the status-bar slider is its analogue
    /// control. Both drive <see cref="CabinetView.ZoomPercent"/>.
    /// </summary>
    private void InitialiseZoomChrome()
    {
        // The flag keeps OnZoomSliderChanged from pushing these initial values back into the
        // cabinet; the range is 100–800% in steps of 10.
        _syncingZoom = true;
        ZoomSlider.Minimum = 100;
        ZoomSlider.Maximum = 800;
        ZoomSlider.StepFrequency = 10;
        ZoomSlider.Value = 100;
        ZoomNumberBox.Minimum = 100;
        ZoomNumberBox.Maximum = 800;
        ZoomNumberBox.Value = 100;
        _syncingZoom = false;
        Cabinet.ZoomChanged += (_, _) => SyncZoomControls();
        AddAppKey(VirtualKey.Number0, VirtualKeyModifiers.Control, ResetCabinetZoom);
        // Pulls the cabinet's actual zoom, which may not be 100, into the controls once the
        // handler is attached.
        SyncZoomControls();
    }

    /// <summary>
    /// Writes the cabinet's percent into all three controls under the sync flag, so the writes do
    /// not call SetZoomPercent again; e.g. 250 shows "250%". Editor chrome is rescaled afterwards
    /// to match the zoom.
    /// </summary>
    private void SyncZoomControls()
    {
        _syncingZoom = true;
        int zoom = Cabinet.ZoomPercent;
        ZoomDropDown.Content = zoom + "%";
        ZoomSlider.Value = zoom;
        ZoomNumberBox.Value = zoom;
        _syncingZoom = false;
        UpdateEditorChromeScale();
    }

    private void ResetCabinetZoom()
    {
        Cabinet.ResetZoom();
        SetStatus("Zoom reset to fit the window.");
    }

    private void OnZoomSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Only user-driven changes reach the cabinet; programmatic syncs are ignored.
        if (!_syncingZoom)
        {
            Cabinet.SetZoomPercent(e.NewValue);
        }
    }
}
