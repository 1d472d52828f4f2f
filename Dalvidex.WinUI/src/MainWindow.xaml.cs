/*
 * Runs the main window's shortcuts, arcade launching, aspect-locked resizing, chrome toggling and
 * layout closing, all driven by shared fields such as _machineOpen, _editMode, _kioskMode,
 * _fullscreen and the persisted _settings. Every shortcut passes through one gate in AddAppKey
 * that checks chord capture, the gallery overlay and kiosk mode before running its action. An
 * arcade reads bundle manifests into candidates and plans one cell per machine from the display's
 * work area and DPI. It then starts one child instance of this same executable per cell and tracks
 * each one in _arcadeProcesses until it exits. Resizing hooks the native window procedure: the
 * start of a drag records the aspect, and each sizing message rewrites the proposed rectangle. The
 * chrome methods combine _fullscreen, IsChromeless and the settings to collapse or restore grid
 * rows, so IsChromeless must be settled before any of them runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalvidex.Layout;
using Dalvidex.Layout.Modes;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace Dalvidex.WinUI;

/// <summary>
/// The whole application window. This part holds the keyboard shortcuts,
/// arcade launching, aspect-locked resizing and the window's chrome.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The application's keyboard shortcuts. While a key chord is being
    /// captured they let the key through; while the machine gallery is
    /// shown they swallow it; in kiosk mode only those marked as available
    /// there run.
    /// </summary>
    private void RegisterAccelerators()
    {
        // Each action reads its state when the key is pressed, not when it is registered, so
        // checks such as _machineOpen and _editMode see current values.
        AddAppKey(VirtualKey.O, VirtualKeyModifiers.Control, () => OpenLayoutFromPicker());
        // The task is discarded; CloseLayoutAsync guards against reentry itself through
        // _closeLayoutInProgress.
        AddAppKey(VirtualKey.W, VirtualKeyModifiers.Control, () => _ = CloseLayoutAsync());
        AddAppKey((VirtualKey)CommaVirtualKey, VirtualKeyModifiers.Control, () => OpenSettings());
        AddAppKey(VirtualKey.T, VirtualKeyModifiers.Control, () => SetToolbarShown(!_settings.ShowToolbar));
        // Ctrl+P and Ctrl+Shift+R are the only shortcuts here that pass availableInKiosk, so they
        // are the only ones that still run in kiosk mode.
        AddAppKey(VirtualKey.P, VirtualKeyModifiers.Control, () =>
        {
            if (_machineOpen)
            {
                SetStatsPanelShown(!StatsPanelWanted);
            }
        }, availableInKiosk: true);
        AddAppKey(VirtualKey.F11, VirtualKeyModifiers.None, () => SetFullscreen(!_fullscreen));
        // Ctrl+Shift+D and Ctrl+D below are separate accelerators because their modifier sets
        // differ.
        AddAppKey(VirtualKey.D, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => { if (_machineOpen) SetDesktopMachine(!_desktopMachine); });
        AddAppKey(VirtualKey.R, VirtualKeyModifiers.Control, () => { if (_machineOpen) ResetMachine(); });
        AddAppKey(VirtualKey.R, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => { if (_machineOpen) ClearMachineRam(); },
            availableInKiosk: true);
        AddAppKey(VirtualKey.M, VirtualKeyModifiers.Control, () => { if (_machineOpen) ToggleSound(); });
        // In edit mode Ctrl+G and Ctrl+D act on the selection; otherwise they act on the running
        // machine.
        AddAppKey(VirtualKey.G, VirtualKeyModifiers.Control, () => { if (_machineOpen) { if (_editMode) GroupSelection(); else ToggleActiveStationAutoplay(); } });
        // The status is set as soon as the dump is requested, before any result comes back.
        AddAppKey(VirtualKey.D, VirtualKeyModifiers.Control, () => { if (_machineOpen) { if (_editMode) DuplicateSelection(); else { _host.RequestRamDump(); SetStatus("Dumping the battery-backed SRAM..."); } } });
        AddAppKey(VirtualKey.F1, VirtualKeyModifiers.None, () => OpenHelp("welcome"));
    }

    /// <summary>
    /// Wraps an action in one gate and attaches it to RootGrid; there is no check for duplicates,
    /// so registering the same chord twice adds a second accelerator.
    /// </summary>
    private void AddAppKey(VirtualKey key, VirtualKeyModifiers modifiers, Action action, bool availableInKiosk = false)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            // While a chord is being captured, Handled stays false so the key reaches the capture
            // logic instead of firing a shortcut.
            if (_capturingChord)
            {
                args.Handled = false;
                return;
            }

            // Handled is set before the gallery and kiosk checks, so a blocked shortcut is still
            // consumed rather than passed on.
            args.Handled = true;
            if (MachineGalleryOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            if (_kioskMode && !availableInKiosk)
            {
                return;
            }

            action();
        };
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    // === Arcade mode ===

    private void EnterArcadeTile()
    {
        // Each Apply call reads IsChromeless, so _arcadeChromeless must already be true;
        // ConfigureWindow sets it for a --window tile.
        HideWelcome();
        ApplyTitleBarVisibility();
        ApplyToolbarVisibility();
        ApplyNoticeVisibility();
        ApplyStatusBarVisibility();
        ApplyBodyLayout();
        ApplyStatsPanelVisibility();
        ArcadeCloseButton.Visibility = Visibility.Visible;
        // Ctrl+Shift+Q is not marked availableInKiosk, so a tile in kiosk mode cannot be closed
        // this way.
        AddAppKey(VirtualKey.Q, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, Close);
    }

    private void OnArcadeCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Report just the manifest's own fields, cheaply, for the picker list:
    /// a malformed bundle is left out of the picker, not allowed to take the
    /// launcher down.
    /// </summary>
    private List<ArcadeCandidate> LoadArcadeCandidates()
    {
        // Only candidates whose manifests read cleanly are collected; TryReadCandidate returns
        // null for the rest.
        var candidates = new List<ArcadeCandidate>();
        foreach (string path in LayoutsLocation.ListBundles(_settings))
        {
            var candidate = TryReadCandidate(path);
            if (candidate is not null)
            {
                candidates.Add(candidate);
            }
        }
        // The sort ignores case, so "alpha" comes before "Beta".
        candidates.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase));
        return candidates;
    }

    private static ArcadeCandidate? TryReadCandidate(string path)
    {
        // Only the listed exception types turn into null; any other exception still propagates to
        // the caller.
        try
        {
            LayoutManifest manifest = LayoutBundleReader.ReadManifestFile(path);
            // A null or empty manifest name falls back to the bundle's file name without its
            // extension.
            string name = manifest.Name is { Length: > 0 } ? manifest.Name : Path.GetFileNameWithoutExtension(path);
            // The aspect is width over height, for example 1000 by 500 gives 2; a value of 0 marks
            // a canvas with a non-positive side.
            double aspect = manifest.CanvasWidth > 0 && manifest.CanvasHeight > 0 ? manifest.CanvasWidth / manifest.CanvasHeight : 0;
            return new ArcadeCandidate(path, name, aspect);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                    InvalidDataException or UnsupportedSchemaVersionException or
                                    UnsupportedFeatureException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The work area --- the display minus the taskbar --- of the display this
    /// window is on, in physical pixels, the unit MoveAndResize takes.
    /// </summary>
    private RectInt32 ArcadeWorkArea() =>
        DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;

    /// <summary>
    /// CSS pixels to physical: 1.5 at 150 percent. GetDpiForWindow needs
    /// user32 on a window that exists; anything that fails gets 1, which
    /// costs a few pixels of gutter out of many hundreds.
    /// </summary>
    private double ArcadeDisplayScale()
    {
        // A dpi of 96 is 100 percent, so 144 gives 1.5; a return of 0 falls back to a scale of 1.
        uint dpi = GetDpiForWindow(WindowHandle);
        return dpi > 0 ? dpi / 96.0 : 1.0;
    }

    private void OnMenuViewArcade(object sender, RoutedEventArgs e) => _ = ShowArcadeDialogAsync();

    private void OnWelcomeArcadeClick(object sender, RoutedEventArgs e) => _ = ShowArcadeDialogAsync();

    /// <summary>
    /// An empty box reads as NaN and counts as 1; otherwise the value is truncated, so 2.7 becomes
    /// 2.
    /// </summary>
    private static int ReadCount(NumberBox box) => double.IsNaN(box.Value) ? 1 : (int)box.Value;

    /// <summary>
    /// Start one DALVIDEX per entry of the fill, each with the window argument.
    /// An instance that fails to start is skipped, not fatal: the remaining
    /// machines are still the arcade.
    /// </summary>
    private void LaunchArcade(IReadOnlyList<ArcadeCandidate> machines, int columns, int rows, ArcadeAnchor anchor, bool autoplay, bool sound, bool stats)
    {
        // Each machine runs as another instance of this same executable, started from its own
        // process path.
        string? dalvidexPath = Environment.ProcessPath;
        if (dalvidexPath is null || machines.Count == 0)
        {
            SetStatus("This build cannot start machines of its own, so there is no arcade.");
            return;
        }

        RectInt32 workArea = ArcadeWorkArea();
        double displayScale = ArcadeDisplayScale();
        // Cells are planned inside the work area in physical pixels, scaled by the display's DPI.
        IReadOnlyList<TileRect> cells = ArcadeGrid.PlanCells(workArea.X, workArea.Y, workArea.Width, workArea.Height, columns, rows, anchor, displayScale);
        // The number of entries in plan, not the number of cells, decides how many machines start.
        IReadOnlyList<ArcadeCandidate> plan = ArcadeSelector.Fill(machines, cells.Count);
        var aspects = new double[plan.Count];
        for (int index = 0; index < plan.Count; index++)
        {
            aspects[index] = plan[index].CanvasAspect;
        }
        // Every machine in the arcade gets a window fitted to its cell from
        // its own cabinet's shape.
        IReadOnlyList<TileRect> uniform = ArcadeGrid.FitUniformWindows(cells.Take(plan.Count).ToList(), aspects);
        int started = 0;
        for (int index = 0; index < plan.Count; index++)
        {
            // ArgumentList, because a bundle path can carry a space and
            // Arguments joins its entries with spaces.
            var info = new ProcessStartInfo { FileName = dalvidexPath, UseShellExecute = false };
            // Argument order: the bundle path, then --window with the tile rectangle, an optional
            // --autoplay, then --sound and --stats, each followed by on or off.
            info.ArgumentList.Add(plan[index].BundlePath);
            info.ArgumentList.Add("--window");
            info.ArgumentList.Add(ArcadeWindowArgument.Format(uniform[index]));
            if (autoplay)
            {
                info.ArgumentList.Add("--autoplay");
            }
            // The audio decision goes out stated rather than left to the
            // child's default: the launcher's choice is what the arcade
            // hears.
            info.ArgumentList.Add("--sound");
            info.ArgumentList.Add(sound ? "on" : "off");
            info.ArgumentList.Add("--stats");
            info.ArgumentList.Add(stats ? "on" : "off");
            try
            {
                // Process.Start can return null; only processes that really started are tracked
                // and counted.
                Process? process = Process.Start(info);
                if (process is not null)
                {
                    // Exited fires only with EnableRaisingEvents on, and it arrives off the UI
                    // thread, which is why OnArcadeProcessExited goes through the dispatcher.
                    process.EnableRaisingEvents = true;
                    process.Exited += OnArcadeProcessExited;
                    _arcadeProcesses.Add(process);
                    started++;
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // One failed machine must not stop the others.
            }
        }
        // For example, 3 of 3 started reads "Arcade running: 3 machines.", and 2 of 3 reads
        // "Arcade started 2 of 3 machines."
        SetStatus(started == plan.Count
            ? $"Arcade running: {started} machine{(started == 1 ? "" : "s")}."
            : $"Arcade started {started} of {plan.Count} machines.");
        // The close-arcade button appears now that the started processes are in the list.
        RefreshWelcomeArcade();
    }

    /// <summary>
    /// Start the remembered arcade again with its remembered grid. A bundle
    /// that has gone since is reported and the arcade dialog opens instead.
    /// </summary>
    private async void OnWelcomeRelaunchArcadeClick(object sender, RoutedEventArgs e)
    {
        if (_settings.ArcadeMachines.Count == 0)
        {
            return;
        }
        // Manifests are read fresh from disk each time, so the names and aspects match the bundles
        // as they are now.
        IReadOnlyList<ArcadeCandidate> remembered = LoadArcadeCandidates();
        var played = new List<ArcadeCandidate>();
        foreach (string path in _settings.ArcadeMachines)
        {
            // Paths match without regard to case; the first missing bundle stops the relaunch
            // before any machine starts, and the dialog opens instead.
            ArcadeCandidate? match = remembered.FirstOrDefault(candidate => string.Equals(candidate.BundlePath, path, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                SetStatus($"The last arcade included {System.IO.Path.GetFileName(path)}, which has gone.");
                await ShowArcadeDialogAsync();
                return;
            }
            played.Add(match);
        }
        // Stored columns and rows are raised to at least 1, so a saved 0 becomes 1.
        LaunchArcade(played, Math.Max(1, _settings.ArcadeColumns), Math.Max(1, _settings.ArcadeRows),
            ArcadeGrid.ParseAnchor(_settings.ArcadeAnchor), _settings.ArcadeAutoplay, _settings.ArcadeSound, _settings.ArcadeIncludeStats);
        // The launcher closes after the launch attempt, however many machines actually started.
        if (_settings.ArcadeCloseLauncher)
        {
            Close();
        }
    }

    private void OnWelcomeCloseArcadeClick(object sender, RoutedEventArgs e)
    {
        // Pruning first means processes that have already exited are not asked to close.
        PruneArcadeProcesses();
        int asked = 0;
        foreach (Process process in _arcadeProcesses)
        {
            try
            {
                // CloseMainWindow returns false when the process has no main window, so the count
                // covers only machines that were actually asked, not machines that have exited.
                if (!process.HasExited && process.CloseMainWindow())
                {
                    asked++;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Already gone between the check and the ask.
            }
        }
        SetStatus(asked > 0 ? $"Asked {asked} machine{(asked == 1 ? "" : "s")} to shut down." : "No arcade machines are running.");
    }

    /// <summary>
    /// Runs on a thread-pool thread; the work is queued to the UI thread and skipped once the
    /// window has closed.
    /// </summary>
    private void OnArcadeProcessExited(object? sender, EventArgs e)
    {
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            if (_closed)
            {
                return;
            }
            PruneArcadeProcesses();
            RefreshWelcomeArcade();
        });
    }

    /// <summary>
    /// Any exception while reading HasExited counts the process as gone, so the list keeps only
    /// processes last seen running.
    /// </summary>
    private void PruneArcadeProcesses() => _arcadeProcesses.RemoveAll(process =>
    {
        try
        {
            bool exited = process.HasExited;
            if (exited)
            {
                process.Dispose();
            }
            return exited;
        }
        catch
        {
            process.Dispose();
            return true;
        }
    });

    private void RefreshWelcomeArcade()
    {
        PruneArcadeProcesses();
        // The row shows whenever either of its buttons would.
        bool running = _arcadeProcesses.Count > 0;
        bool remembered = _settings.ArcadeMachines.Count > 0;
        WelcomeCloseArcade.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        WelcomeRelaunchArcade.Visibility = remembered ? Visibility.Visible : Visibility.Collapsed;
        WelcomeArcadeRow.Visibility = running || remembered ? Visibility.Visible : Visibility.Collapsed;
    }

    // === Aspect-ratio-locked resizing ===

    /// <summary>
    /// Keep an actively resized window in the shape it had when the user
    /// started dragging a border. Subclassing the actual HWND lets the dragged
    /// WMSZ edge decide: horizontal drags set the height, vertical drags set
    /// the width, and corner drags derive the height from the width.
    /// </summary>
    private void InstallAspectRatioConstraint()
    {
        // The delegate is kept in a field because native code calls it; without a live reference
        // the garbage collector could reclaim it while it is still installed.
        _aspectRatioWindow = WindowNative.GetWindowHandle(this);
        _aspectRatioSubclass = OnAspectRatioWindowMessage;
        // AspectRatioSubclassId ties this install to the matching RemoveWindowSubclass call.
        _ = SetWindowSubclass(_aspectRatioWindow, _aspectRatioSubclass, AspectRatioSubclassId, nuint.Zero);
    }

    private void UninstallAspectRatioConstraint()
    {
        // Does nothing when the subclass was never installed or was already removed, so a second
        // call is harmless.
        if (_aspectRatioWindow == IntPtr.Zero || _aspectRatioSubclass is null)
        {
            return;
        }
        _ = RemoveWindowSubclass(_aspectRatioWindow, _aspectRatioSubclass, AspectRatioSubclassId);
        _aspectRatioWindow = IntPtr.Zero;
        _aspectRatioSubclass = null;
    }

    private nint OnAspectRatioWindowMessage(
        nint window,
        uint message,
        nuint wParam,
        nint lParam,
        nuint subclassId,
        nuint referenceData)
    {
        // The aspect is captured once, when the drag starts, so rounding in each sizing message
        // cannot make the shape drift over the drag.
        if (message == WindowMessageEnterSizeMove)
        {
            CaptureInteractiveResizeAspect();
        }
        else if (message == WindowMessageSizing && ConstrainInteractiveResize(wParam, lParam))
        {
            // Returning 1 tells Windows the proposed rectangle was changed; every other message
            // goes to the next procedure in the chain.
            return 1;
        }

        return DefSubclassProc(window, message, wParam, lParam);
    }

    private void CaptureInteractiveResizeAspect()
    {
        SizeInt32 size = AppWindow.Size;
        // A degenerate size stores 0, which turns the constraint off for this drag.
        _interactiveResizeAspect = size.Width > 0 && size.Height > 0
            ? size.Width / (double)size.Height
            : 0;
    }

    private bool ConstrainInteractiveResize(nuint wParam, nint lParam)
    {
        // The rectangle Windows proposes is left alone when the setting is off, the window is
        // chromeless, no aspect was captured, or no rectangle was passed.
        if (!_settings.KeepCabinetAspectRatio
            || IsChromeless
            || _interactiveResizeAspect <= 0
            || lParam == IntPtr.Zero)
        {
            return false;
        }

        // lParam points to the proposed window rectangle; it is read, adjusted and written back in
        // place.
        NativeRectangle rectangle = Marshal.PtrToStructure<NativeRectangle>(lParam);
        int width = rectangle.Right - rectangle.Left;
        int height = rectangle.Bottom - rectangle.Top;
        int edge = (int)wParam.ToUInt32();

        switch (edge)
        {
            case 1: // WMSZ_LEFT
            case 2: // WMSZ_RIGHT
                // A side drag keeps the width and sets the height from the top edge, for example
                // 1200 wide at an aspect of 1.5 gives 800.
                rectangle.Bottom = rectangle.Top + (int)Math.Round(width / _interactiveResizeAspect);
                break;
            case 3: // WMSZ_TOP
            case 6: // WMSZ_BOTTOM
                // A top or bottom drag keeps the height and sets the width from the left edge, for
                // example 800 high at 1.5 gives 1200.
                rectangle.Right = rectangle.Left + (int)Math.Round(height * _interactiveResizeAspect);
                break;
            default:
                // Corner drags, and any other edge value, let the width lead: top corners move the
                // top edge and the others move the bottom, so the opposite edge stays put.
                height = (int)Math.Round(width / _interactiveResizeAspect);
                bool topEdge = edge is 4 or 5; // WMSZ_TOPLEFT, WMSZ_TOPRIGHT
                if (topEdge)
                {
                    rectangle.Top = rectangle.Bottom - height;
                }
                else
                {
                    rectangle.Bottom = rectangle.Top + height;
                }
                break;
        }

        Marshal.StructureToPtr(rectangle, lParam, false);
        return true;
    }

    /// <summary>
    /// A window is chromeless while it plays the desktop machine, runs in
    /// kiosk mode or serves as an arcade tile: it shows only the machine.
    /// </summary>
    private bool IsChromeless => _desktopMachine || _kioskMode || _arcadeChromeless;

    /// <summary>Whether the window is kept above other windows.</summary>
    internal bool IsAlwaysOnTop => _settings.AlwaysOnTop;

    /// <summary>
    /// The handle is looked up again on every read.
    /// </summary>
    internal nint WindowHandle => WindowNative.GetWindowHandle(this);

    /// <summary>
    /// Tiles take an early return that skips the title bar, Mica and default sizing; both paths
    /// subscribe OnAppWindowClosing.
    /// </summary>
    private void ConfigureWindow()
    {
        DalvidexWindowChrome.ApplyAppIcon(this);
        // --window places the window as an arcade tile: chromeless, at the
        // exact rectangle the launcher planned for it.
        if (_modeRequest.Window is TileRect tile)
        {
            // This must be set before any Apply method reads IsChromeless.
            _arcadeChromeless = true;
            if (AppWindow.Presenter is OverlappedPresenter tilePresenter)
            {
                // The tile loses its border and title bar but stays resizable.
                tilePresenter.SetBorderAndTitleBar(false, false);
                tilePresenter.IsResizable = true;
            }
            // The planned rectangle is used as given, already in physical pixels.
            AppWindow.MoveAndResize(new RectInt32(tile.X, tile.Y, tile.Width, tile.Height));
            AppWindow.Closing += OnAppWindowClosing;
            return;
        }

        ExtendsContentIntoTitleBar = true;
        // The title bar is a drag region; the window chrome owns the buttons.
        SetTitleBar(TitleBarDragRegion);
        DalvidexWindowChrome.TryApplyMica(this);
        DalvidexWindowChrome.ApplyDarkCaptionButtons(this);

        // Open the window at 1500x1000 CSS pixels, times the display's scale to get the physical pixels
        // that Resize takes, but never larger than the work area.
        IntPtr windowHandle = WindowNative.GetWindowHandle(this);
        var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(windowHandle));
        // At 150 percent on a work area of 1920 by 1040, the width is min(2250, 1880) = 1880 and
        // the height is min(1500, 1000) = 1000.
        double displayScale = GetDpiForWindow(windowHandle) / 96.0;
        RectInt32 workArea = DisplayArea.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(windowHandle), DisplayAreaFallback.Primary).WorkArea;
        const int margin = 40; // a gap around the window, and a measurement that isn't the display edge exactly
        int width = (int)Math.Min(1500 * displayScale, workArea.Width - margin);
        int height = (int)Math.Min(1000 * displayScale, workArea.Height - margin);
        // The window sits 20 pixels in from the work area's corner, so a capped window ends 20
        // pixels short of the far edges.
        appWindow.Move(new PointInt32(workArea.X + margin / 2, workArea.Y + margin / 2));
        appWindow.Resize(new SizeInt32(width, height));

        // Keep the title bar's content clear of the window buttons at any DPI scale.
        UpdateTitleBarRightInset();
        appWindow.Closing += OnAppWindowClosing;
    }

    /// <summary>
    /// Size the title bar's right spacer to the caption button group at the
    /// current DPI: the one part of the title bar that may touch the window's
    /// right edge.
    /// </summary>
    private void UpdateTitleBarRightInset()
    {
        try
        {
            // RightInset is the width taken by the caption buttons at the current scale.
            TitleBarRightSpacer.Width = new GridLength(AppWindow.TitleBar.RightInset);
        }
        catch
        {
            // No AppWindow yet: the spacer keeps its last real width.
        }
    }

    private void SetToolbarShown(bool on)
    {
        // The setting is saved before the layout is reapplied, so the choice persists even though
        // only the row changes on screen.
        _settings.ShowToolbar = on;
        SaveSettings();
        MenuShowToolbar.IsChecked = on;
        ApplyToolbarVisibility();
    }

    private void ApplyToolbarVisibility()
    {
        // Collapse the Auto-sized toolbar row itself, not just its content: a collapsed element still
        // leaves its measured height of padding above the cabinet.
        SetChromeRow(1, ToolbarRoot, !_fullscreen && !IsChromeless && _settings.ShowToolbar);
    }

    private void ApplyTitleBarVisibility()
    {
        // The title bar and status bar hide in full screen or when chromeless; the toolbar also
        // needs its setting on.
        bool shown = !_fullscreen && !IsChromeless;
        SetChromeRow(0, TitleBarRoot, shown);
        // The menu bar is disabled together with its hidden row.
        MainMenuBar.IsEnabled = shown;
        // The bar has just reappeared and the user may have plugged in or unplugged a display since it was
        // last measured: keep the content clear of the caption buttons.
        if (shown)
        {
            UpdateTitleBarRightInset();
        }
    }

    private void ApplyStatusBarVisibility()
    {
        SetChromeRow(4, StatusBarRoot, !_fullscreen && !IsChromeless);
    }

    private void SetChromeRow(int row, FrameworkElement content, bool shown)
    {
        // Rows in use here: 0 is the title bar, 1 the toolbar, 2 the notice bar and 4 the status
        // bar.
        RootGrid.RowDefinitions[row].Height = shown ? GridLength.Auto : new GridLength(0);
        content.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyNoticeVisibility()
    {
        if (IsChromeless)
        {
            // The notice bar is closed only when chromeless; otherwise its IsOpen is left as it
            // was, and only its row height returns.
            NoticeBar.IsOpen = false;
        }
        RootGrid.RowDefinitions[2].Height = IsChromeless ? new GridLength(0) : GridLength.Auto;
    }

    private void ApplyBodyLayout()
    {
        // In edit mode the canvas gets the whole body. A chromeless window (desktop machine, kiosk or
        // arcade tile) is the cabinet alone - no panel, no card, no padding.
        bool hideSide = _editMode || IsChromeless || !_settings.ShowSidePanel;
        SidePanelScroller.Visibility = hideSide ? Visibility.Collapsed : Visibility.Visible;
        // A visible side panel takes a 3-star share of the width beside the cabinet column.
        SidePanelColumn.Width = hideSide ? new GridLength(0) : new GridLength(3, GridUnitType.Star);
        SidePanelColumn.MinWidth = hideSide ? 0 : SidePanelMinWidth;
        CabinetColumn.MinWidth = IsChromeless ? 0 : CabinetColumnMinWidth;
        BodyRootGrid.Padding = IsChromeless ? new Thickness(0) : new Thickness(16);
        CabinetCard.Padding = IsChromeless ? new Thickness(0) : new Thickness(12);
        CabinetCard.BorderThickness = IsChromeless ? new Thickness(0) : new Thickness(1);
        CabinetCard.CornerRadius = IsChromeless ? new CornerRadius(0) : new CornerRadius(12);
    }

    private void SetSidePanelShown(bool on)
    {
        _settings.ShowSidePanel = on;
        SaveSettings();
        MenuSidePanel.IsChecked = on;
        ApplyBodyLayout();
    }

    internal void SetAlwaysOnTop(bool on)
    {
        _settings.AlwaysOnTop = on;
        SaveSettings();
        MenuAlwaysOnTop.IsChecked = on;
        ApplyAlwaysOnTop();
    }

    private void ApplyAlwaysOnTop()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = _settings.AlwaysOnTop;
        }

        // Secondary windows follow the main window's setting.
        DalvidexWindowChrome.SetSecondaryWindowsAlwaysOnTop(_settings.AlwaysOnTop);
    }

    private void SetFullscreen(bool on)
    {
        _fullscreen = on;
        MenuFullscreen.IsChecked = on;
        if (on)
        {
            // On leaving full screen the default presenter returns and always-on-top is applied
            // again, so the restored presenter reflects the setting.
            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        }
        else
        {
            AppWindow.SetPresenter(AppWindowPresenterKind.Default);
            ApplyAlwaysOnTop();
        }
        // Only the chrome rows are reapplied here; the notice row and the body layout are not
        // touched.
        ApplyTitleBarVisibility();
        ApplyStatusBarVisibility();
        ApplyToolbarVisibility();
        // An empty string clears the full-screen hint on leaving.
        SetStatus(on ? "Full screen. Press F11 to leave." : string.Empty);
    }

    private void OnMenuFileCloseLayout(object sender, RoutedEventArgs e) => _ = CloseLayoutAsync();

    /// <summary>
    /// Return to the launch state without closing the window. The Core
    /// machine and native cabinet are disposed, then the same welcome screen
    /// used at startup reappears.
    /// </summary>
    private async Task CloseLayoutAsync()
    {
        // The flag is set before the first await, so a second close request during the save prompt
        // returns at once.
        if (!_machineOpen || _closeLayoutInProgress)
        {
            return;
        }
        _closeLayoutInProgress = true;
        try
        {
            // A false answer cancels the close and leaves everything as it was; the finally block
            // still clears the flag.
            if (!await PromptToSaveAsync(
                "Save the layout before closing?",
                "Closing this layout shuts the machine down and returns to the welcome screen. The battery and, when enabled, the running state are saved exactly as they are when DALVIDEX exits."))
            {
                return;
            }
            // Overlays, timers, held inputs, the stats panel and secondary windows are all stopped
            // or closed before the host is disposed.
            HideMachineGallery();
            SetEditMode(false);
            _refreshTimer.Stop();
            _autosaveTimer?.Stop();
            StopLampIdentify();
            DeleteAutosave();
            ReleaseHeldInputs();
            ReleaseStatsPanel();
            CloseMachineWindows();
            _host.Dispose();
            // Layout state is cleared only after the host is gone; the asset map becomes a new
            // empty case-insensitive dictionary rather than null.
            _machineOpen = false;
            _layout = null;
            _layoutPath = null;
            _editModel = null;
            _layoutAssets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            _layoutArtwork = NoArtwork;
            Cabinet.Unload();
            ApplyScratchSession(false);
            // Runs after _machineOpen is false, so every machine control is disabled.
            UpdateMachineAvailability();
            RefreshWelcomeShippedMachine();
            UpdateTitle();
            ShowWelcome();
            SetStatus("Layout closed. Choose a machine to continue.");
        }
        finally
        {
            _closeLayoutInProgress = false;
        }
    }

    private void UpdateMachineAvailability()
    {
        // Every control here follows _machineOpen alone.
        MenuFileCloseLayout.IsEnabled = _machineOpen;
        MenuFileNewLayout.IsEnabled = _machineOpen;
        MenuMachineBar.IsEnabled = _machineOpen;
        MenuCabinetBar.IsEnabled = _machineOpen;
        MenuEditMode.IsEnabled = _machineOpen;
        MenuStatsPanel.IsEnabled = _machineOpen;
        MenuDesktopMachine.IsEnabled = _machineOpen;
        ResetButton.IsEnabled = _machineOpen;
        ClearRamButton.IsEnabled = _machineOpen;
        TurboToggle.IsEnabled = _machineOpen;
        PauseToggle.IsEnabled = _machineOpen;
        AutoplayToggle.IsEnabled = _machineOpen;
        SoundToggle.IsEnabled = _machineOpen;
        EditModeToggle.IsEnabled = _machineOpen;
        StatsPanelToggle.IsEnabled = _machineOpen;
        MenuTurbo.IsEnabled = _machineOpen;
        MenuSoakTest.IsEnabled = _machineOpen;
        MenuDumpRam.IsEnabled = _machineOpen;
    }

    private void RefreshWelcomeShippedMachine()
    {
        // A bundle that cannot be found leaves the button disabled with an unavailable label.
        string? bundle = LayoutsLocation.Find(_settings, ShippedBundleFileName);
        WelcomeShippedMachine.IsEnabled = bundle != null;
        if (bundle is null)
        {
            WelcomeShippedMachine.Content = "Shipped machine unavailable";
            return;
        }
        try
        {
            // A manifest that cannot be read falls back to a generic label, using the same set of
            // exceptions as TryReadCandidate.
            WelcomeShippedMachine.Content = "Start " + LayoutBundleReader.ReadManifestFile(bundle).Name;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or UnsupportedSchemaVersionException or
            UnsupportedFeatureException or System.Text.Json.JsonException)
        {
            WelcomeShippedMachine.Content = "Start shipped machine";
        }
    }

    private void CloseMachineWindows()
    {
        // Windows that were never opened are null and are skipped.
        _snapshotsWindow?.Close();
        _doorsAndKeysWindow?.Close();
        _machineInfoWindow?.Close();
        _soakTestWindow?.Close();
    }

    private void OnMenuViewDesktopMachine(object sender, RoutedEventArgs e) =>
        SetDesktopMachine(MenuDesktopMachine.IsChecked);

    private void OnDesktopMachineExitClick(object sender, RoutedEventArgs e) =>
        SetDesktopMachine(false);
}
