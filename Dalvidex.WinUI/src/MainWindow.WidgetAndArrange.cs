/*
 * Switches the main window between an ordinary window and a frameless, see-through desktop widget,
 * lets the editor's side panels be resized by dragging, pins layout elements to a backdrop photo,
 * and restacks or aligns the selection. Entering the widget saves the backdrop, body background,
 * always-on-top setting, extended window style and window placement in fields and settings, and
 * leaving restores them. A splitter drag runs through shared state: the press records the splitter
 * and its starting width, each move resizes the panel, and the release saves the width. Element
 * changes go through _editModel, with order changes pushed onto _undo as one step each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Windows.Foundation;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalvidex.Core;
using Dalvidex.Editing;
using Dalvidex.Layout;
using WinRT;
using WinRT.Interop;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Turns the on-screen cabinet into the desktop widget, or back. The window loses its frame, its
    /// backdrop and its place in the window switchers, and is made see-through around the machine.
    /// </summary>
    private void SetDesktopMachine(bool on)
    {
        // The checks apply only when switching on, so leaving the mode is never refused, even if
        // fullscreen or edit mode has changed meanwhile.
        if (on)
        {
            // Only an ordinary cabinet window that is being played can become the desktop machine.
            if (_fullscreen || _editMode)
            {
                // The menu item may already have toggled itself, so it is unchecked here to keep
                // it in step with the refusal.
                MenuDesktopMachine.IsChecked = false;
                SetStatus("Desktop Machine needs an ordinary cabinet window that is being played.");
                return;
            }
        }
        // Repeated requests for the current state change nothing, so the placement and backdrop
        // are never saved twice over their own modified values.
        if (on == _desktopMachine) return;
        _desktopMachine = on;
        MenuDesktopMachine.IsChecked = on;
        if (on) EnterDesktopMachine(); else LeaveDesktopMachine();
        // The chrome visibility is applied after the mode flag and window changes, so each Apply
        // method reads the new _desktopMachine value.
        ApplyTitleBarVisibility();
        ApplyToolbarVisibility();
        ApplyNoticeVisibility();
        ApplyStatusBarVisibility();
        ApplyBodyLayout();
        ApplyStatsPanelVisibility();
        // Only leaving needs this, because the presenter got its border and title bar back in
        // LeaveDesktopMachine, and the content has to be extended into the title bar again with
        // its drag region and caption buttons.
        if (!on) RestoreExtendedTitleBar();
        // The little move grip and the exit button only mean anything while the machine is free-floating.
        DesktopMachineMoveGrip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        DesktopMachineExitButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Focus goes to the root grid, so keyboard input such as the Ctrl+Shift+D named in the
        // status has a focused element to land on once other chrome may have been collapsed.
        RootGrid.Focus(FocusState.Programmatic);
        SetStatus(on
            ? "Desktop Machine. Ctrl+Shift+D, or the button on the machine, brings the window back."
            : string.Empty);
    }

    private void EnterDesktopMachine()
    {
        // The ordinary placement is captured and saved before any frame or size changes, because
        // RestoreWindowPlacement in LeaveDesktopMachine puts the window back from it.
        HideWelcome();
        // The ordinary window's placement is saved first, so leaving the mode can put it back.
        CaptureAndSaveWindowPlacement();
        // These three saved values are what LeaveDesktopMachine puts back. Always-on-top is taken
        // from the settings rather than from the presenter, because the presenter is forced on top
        // just below.
        _savedBackdrop = SystemBackdrop;
        _savedBodyBackground = BodyRootGrid.Background;
        _savedAlwaysOnTop = _settings.AlwaysOnTop;
        SystemBackdrop = null;
        // The machine image is opaque but isn't the whole window, so everything around it is made
        // transparent to let the desktop show through.
        BodyRootGrid.Background = new SolidColorBrush(Colors.Transparent);
        CabinetCard.Background = new SolidColorBrush(Colors.Transparent);
        SetTransparentBackdrop(true);
        SetPerPixelAlpha(true);
        var presenter = AppWindow.Presenter as OverlappedPresenter;
        if (presenter is not null)
        {
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsResizable = true;
            presenter.IsAlwaysOnTop = true;
        }
        // The saved desktop placement is applied last, after the frame is gone, so the stored size
        // is the size of the frameless widget.
        SetShownInSwitchers(false);
        RestoreDesktopMachinePlacement();
    }

    private void LeaveDesktopMachine()
    {
        // The widget's position and size are captured before anything is undone, while the window
        // still has its frameless widget geometry.
        CaptureDesktopMachinePlacement();
        SetPerPixelAlpha(false);
        SetTransparentBackdrop(false);
        SystemBackdrop = _savedBackdrop;
        BodyRootGrid.Background = _savedBodyBackground;
        // The card's background is cleared rather than reassigned, since nothing was saved for it,
        // and clearing lets its XAML or style value apply again.
        CabinetCard.ClearValue(Border.BackgroundProperty);
        var presenter = AppWindow.Presenter as OverlappedPresenter;
        if (presenter is not null)
        {
            // The border and title bar come back here, and SetDesktopMachine then extends the
            // content into the title bar again through RestoreExtendedTitleBar.
            presenter.SetBorderAndTitleBar(true, true);
            presenter.IsResizable = true;
            presenter.IsAlwaysOnTop = _savedAlwaysOnTop;
        }
        SetShownInSwitchers(true);
        // This moves the window back to the ordinary placement that EnterDesktopMachine saved.
        RestoreWindowPlacement();
    }

    private void RestoreExtendedTitleBar()
    {
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarDragRegion);
        DalvidexWindowChrome.ApplyDarkCaptionButtons(this);
        UpdateTitleBarRightInset();
    }

    /// <summary>
    /// Dragging the machine around. Window dragging is delegated to the shell — a press on an ordinary control
    /// is handled by that control and never reaches anything able to move the window, which is why the drag
    /// has to be started using the window's handle.
    /// </summary>
    private void OnDesktopMachineMoveGripPressed(object sender, PointerRoutedEventArgs e)
    {
        // Only a left-button press on the grip while the mode is on starts a move; any other press
        // falls through unhandled.
        if (!_desktopMachine || !e.GetCurrentPoint(DesktopMachineMoveGrip).Properties.IsLeftButtonPressed) return;
        try
        {
            // Pointer capture is released first, then a non-client left-button-down on the caption
            // is sent, which makes the system run its own window-move loop as if the title bar had
            // been grabbed.
            ReleaseCapture();
            SendMessage(WindowHandle, WmNcLButtonDown, HtCaption, IntPtr.Zero);
            e.Handled = true;
        }
        catch (Exception ex) { SetStatus("Could not move the machine: " + ex.Message); }
    }

    private void RestoreDesktopMachinePlacement()
    {
        // Any non-positive size or negative coordinate is treated as no saved placement, as with
        // zero width before the first session, and the window then stays where it is.
        if (_settings.DesktopMachineWidth <= 0 || _settings.DesktopMachineHeight <= 0 ||
            _settings.DesktopMachineX < 0 || _settings.DesktopMachineY < 0) return;
        try
        {
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                _settings.DesktopMachineX, _settings.DesktopMachineY,
                _settings.DesktopMachineWidth, _settings.DesktopMachineHeight));
            // The window is then checked against the screens, so a position saved on a monitor
            // that is gone no longer strands it.
            EnsureOnScreen();
        }
        catch { /* move support unavailable; leave the window where it is */ }
    }

    private void CaptureDesktopMachinePlacement()
    {
        try
        {
            // The values come from AppWindow, in screen pixels, and are written straight to disk
            // by SaveSettings so the next session can restore them.
            _settings.DesktopMachineX = AppWindow.Position.X;
            _settings.DesktopMachineY = AppWindow.Position.Y;
            _settings.DesktopMachineWidth = AppWindow.Size.Width;
            _settings.DesktopMachineHeight = AppWindow.Size.Height;
            SaveSettings();
        }
        catch { /* placement isn't worth failing a mode switch over */ }
    }

    /// <summary>
    /// Gives the window a fully transparent system backdrop while the machine is on the desktop, and
    /// takes it away again when the window returns to being a window.
    /// </summary>
    private void SetTransparentBackdrop(bool on)
    {
        try
        {
            if (on)
            {
                // The compositor and target are kept in fields for as long as the backdrop is in
                // use. Switching off clears the target's backdrop before the compositor is
                // disposed.
                var compositor = new global::Windows.UI.Composition.Compositor();
                var target = this.As<global::Windows.UI.Composition.ICompositionSupportsSystemBackdrop>();
                // Alpha zero makes the backdrop brush fully transparent, so nothing is painted
                // behind the content.
                target.SystemBackdrop = compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                _backdropCompositor = compositor;
                _backdropTarget = target;
            }
            else
            {
                // Switching off when nothing was set on is harmless, because the target and
                // compositor are null-checked.
                if (_backdropTarget is not null) _backdropTarget.SystemBackdrop = null;
                _backdropTarget = null;
                _backdropCompositor?.Dispose();
                _backdropCompositor = null;
            }
        }
        catch (Exception ex)
        {
            SetStatus("The machine could not be made transparent: " + ex.Message);
        }
    }

    /// <summary>
    /// Per-pixel transparency for the window surface itself. While on, DWM blur-behind is enabled with a
    /// tiny region placed off the window, so the window composes as transparent wherever nothing opaque is
    /// drawn; while off, blur-behind is simply disabled.
    /// </summary>
    private void SetPerPixelAlpha(bool on)
    {
        try
        {
            // Zero margins reset any extension of the frame into the client area, in both
            // directions, before blur-behind is changed.
            var margins = default(Margins);
            DwmExtendFrameIntoClientArea(WindowHandle, ref margins);
            // A one-pixel region outside the window.
            var hRgn = on ? CreateRectRgn(-2, -2, -1, -1) : IntPtr.Zero;
            try
            {
                // Switching off passes a null region with only the enable flag, so blur-behind is
                // simply turned off.
                var bb = new DwmBlurBehind
                {
                    // DWM_BB_ENABLE, plus DWM_BB_BLURREGION while on.
                    DwFlags = (uint)(on ? 3 : 1),
                    FEnable = on,
                    HRgnBlur = hRgn,
                    FTransitionOnMaximized = false,
                };
                DwmEnableBlurBehindWindow(WindowHandle, ref bb);
            }
            finally
            {
                // DWM copies the blur region; the HRGN is ours to free either way.
                if (hRgn != IntPtr.Zero) DeleteObject(hRgn);
            }
        }
        catch (Exception ex)
        {
            SetStatus("The machine could not be made transparent: " + ex.Message);
        }
    }

    /// <summary>
    /// Drops the window from Alt+Tab, the taskbar and the other window switchers while the machine is showing,
    /// so it isn't fished out of them by accident. The window is hidden while its extended style changes
    /// and shown again straight away.
    /// </summary>
    private void SetShownInSwitchers(bool on)
    {
        try
        {
            // A zero _savedExtendedStyle means no style is saved, so restoring twice does nothing
            // after the first time.
            var hwnd = WindowHandle;
            if (on)
            {
                if (_savedExtendedStyle == IntPtr.Zero) return;
                // The window is hidden before the new style is set and shown again afterwards, so
                // the shell picks up the changed style when the window reappears.
                ShowWindow(hwnd, 0);
                SetWindowLongPtr(hwnd, GwlExStyle, _savedExtendedStyle);
                _savedExtendedStyle = IntPtr.Zero;
            }
            else
            {
                // The untouched style is kept so that it can be written back exactly when the
                // window returns to the switchers.
                _savedExtendedStyle = GetWindowLongPtr(hwnd, GwlExStyle);
                var style = (long)_savedExtendedStyle;
                // A tool window without the app-window style is left out of the switchers and the taskbar.
                style = (style | WsExToolWindow) & ~0x40000L;
                ShowWindow(hwnd, 0);
                SetWindowLongPtr(hwnd, GwlExStyle, (IntPtr)style);
            }
            // Both branches end here with the window shown again. The early return above skips it,
            // because the window was never hidden in that case.
            ShowWindow(hwnd, 5);
        }
        catch (Exception ex)
        {
            SetStatus("The taskbar button could not be changed: " + ex.Message);
        }
    }

    // --- Resizable side panels -----------------------------------------------------------

    /// <summary>
    /// Attaches the drag behaviour to each divider and restores the saved widths. The divider is its own
    /// narrow column rather than the panel's border, so the panels still sit exactly where the design has
    /// them.
    /// </summary>
    private void RegisterDockSplitters()
    {
        // The flag tells which way the panel grows. The left panel's divider sits on its right and
        // widens it as the pointer moves right, while the right and stats panels widen as it moves
        // left.
        Wire(LeftDockSplitter, new DockSplitter(LeftDockPanel, true, w => _settings.LeftDockWidth = w));
        Wire(RightDockSplitter, new DockSplitter(RightDockPanel, false, w => _settings.RightDockWidth = w));
        // The stats dock also lays its cards out again as its width changes.
        Wire(StatsDockSplitter, new DockSplitter(StatsDockHost, false,
            w => _settings.StatsDockWidth = w) { Follow = ApplyStatsDockWidth });
        // Saved widths are applied after the wiring, and each is clamped, so a stored value
        // outside the allowed range never reaches the layout.
        ApplySavedDockWidth(LeftDockPanel, _settings.LeftDockWidth);
        ApplySavedDockWidth(RightDockPanel, _settings.RightDockWidth);
        ApplySavedDockWidth(StatsDockHost, _settings.StatsDockWidth);
        // Through ApplyStatsDockWidth so the cards are laid out for the saved width from the start.
        if (_settings.StatsDockWidth > 0) ApplyStatsDockWidth(StatsDockHost.Width);
    }

    private void ApplyEditorDockSplitterVisibility(Visibility editing)
    {
        LeftDockSplitter.Visibility = editing;
        RightDockSplitter.Visibility = editing;
    }

    /// <summary>
    /// Applies a saved width. Zero or less means no width was saved, in which case the design's own
    /// width stands.
    /// </summary>
    private static void ApplySavedDockWidth(FrameworkElement panel, int width)
    {
        // Values are clamped between MinDockWidth and MaxDockWidth, so an oversized saved width is
        // shown at MaxDockWidth, and the clamped value is what gets saved after the next drag.
        if (width > 0) panel.Width = Math.Clamp(width, MinDockWidth, MaxDockWidth);
    }

    private void Wire(UIElement strip, DockSplitter splitter)
    {
        // Only the press needs to know which splitter it belongs to. The move and release handlers
        // find it through _draggingSplitter, which the press sets.
        strip.PointerPressed += (sender, args) => OnSplitterPressed(splitter, sender, args);
        strip.PointerMoved += OnSplitterMoved;
        strip.PointerReleased += OnSplitterReleased;
        // Losing capture ends the drag the same way a release does, so the width is still saved if
        // capture is taken away mid-drag.
        strip.PointerCaptureLost += OnSplitterReleased;
    }

    private void OnSplitterPressed(DockSplitter splitter, object sender, PointerRoutedEventArgs args)
    {
        var point = args.GetCurrentPoint(RootGrid);
        // Only a left-button press starts a drag; other buttons leave _draggingSplitter null, so
        // later moves are ignored.
        if (!point.Properties.IsLeftButtonPressed) return;
        _draggingSplitter = splitter;
        // Positions are taken in RootGrid coordinates, because the divider itself moves as the
        // panel resizes and its own coordinates would shift under the pointer.
        _splitterOriginX = point.Position.X;
        // NaN means a panel with no width of its own, in which case the width laid out is where it
        // starts from.
        var assigned = splitter.Panel.Width;
        _splitterStartWidth = double.IsNaN(assigned) ? splitter.Panel.ActualWidth : assigned;
        // Capture to the strip, so the divider keeps its press until the release rather than until
        // the pointer strays off its narrow column.
        if (sender is UIElement element) element.CapturePointer(args.Pointer);
        args.Handled = true;
    }

    private void OnSplitterMoved(object sender, PointerRoutedEventArgs args)
    {
        var splitter = _draggingSplitter;
        if (splitter is null) return;
        var x = args.GetCurrentPoint(RootGrid).Position.X;
        // The width comes from the total travel since the press rather than from step-by-step
        // increments, so no rounding piles up. For example, a start width of 300 and 40 pixels to
        // the right give 340 on the left panel and 260 on a right panel, before clamping.
        var delta = x - _splitterOriginX;
        var width = Math.Clamp(
            splitter.WidensRightwards ? _splitterStartWidth + delta : _splitterStartWidth - delta,
            MinDockWidth, MaxDockWidth);
        splitter.Panel.Width = width;
        // Follow lets the stats dock lay its cards out again at every step of the drag.
        splitter.Follow?.Invoke(width);
        args.Handled = true;
    }

    private void OnSplitterReleased(object sender, PointerRoutedEventArgs args)
    {
        var splitter = _draggingSplitter;
        // A drag that has already ended, through either the release or the capture loss, returns
        // here, so the width is saved only once.
        if (splitter is null) return;
        if (sender is UIElement element) element.ReleasePointerCapture(args.Pointer);
        // Saved on release rather than on every pixel.
        splitter.Persist((int)Math.Round(splitter.Panel.Width));
        SaveSettings();
        // The drag state is cleared last, so moves from here on resize nothing until the next
        // press.
        _draggingSplitter = null;
        args.Handled = true;
    }

    // --- Anchoring elements to the backdrop photograph ----------------------------

    /// <summary>
    /// A layout image's size in its own pixels, read from the bytes already held for it.
    /// The anchors are expressed in those pixels, so this is what turns them into a position on the
    /// machine.
    /// </summary>
    private (int Width, int Height)? AssetPixelSize(string path)
        => _layoutAssets.TryGetValue(path, out var bytes) ? ImageDimensions.Read(bytes) : null;

    /// <summary>the photographic fit of a board, or none when that board's backdrop is not a photograph</summary>
    private bool TryGetPhotoFrame(int board, out PhotoFrame frame)
    {
        // Without a layout being edited there is no backdrop, so the frame is default and no photo
        // fit is reported.
        if (_editModel is null)
        {
            frame = default;
            return false;
        }
        // AssetPixelSize is passed in so the geometry can read each backdrop image's pixel size.
        // An image whose bytes are not held gives null, and then there is no photographic fit.
        return PhotoAnchorGeometry.TryGetFrame(_editModel.Elements, AssetPixelSize, board, out frame);
    }

    /// <summary>
    /// The photographic fit of the board being looked at.
    /// </summary>
    private bool TryGetPhotoFrame(out PhotoFrame frame) => TryGetPhotoFrame(WorkingBoard(), out frame);

    /// <summary>
    /// Both CanAnchorToPhoto overloads throw the frame away and only ask whether a photographic fit
    /// exists.
    /// </summary>
    private bool CanAnchorToPhoto() => TryGetPhotoFrame(out _);

    private bool CanAnchorToPhoto(int board) => TryGetPhotoFrame(board, out _);

    /// <summary>
    /// Carries every anchored element to where the photographic fit now puts it.
    /// Called after any changes to the backdrop's box (that is what moves it), and a no-op when nothing changed.
    /// </summary>
    private void ReanchorFromPhoto()
    {
        if (_editModel is null) return;
        // DeriveBoxes hands back the same list instance when no anchored element moves, which the
        // reference check below turns into an early return.
        var elements = PhotoAnchorGeometry.DeriveBoxes(_editModel.Elements, AssetPixelSize);
        if (ReferenceEquals(elements, _editModel.Elements)) return;
        // Each element of the derived list is written back, including ones that did not move.
        foreach (var e in elements) _editModel.Replace(e);
    }

    /// <summary>
    /// After a gesture moves or resizes pinned elements, re-registers each one's anchor against the photo.
    /// Without it the anchor would keep the pixels where the element used to sit, and the next time the
    /// backdrop moved the element would be dragged back to that old place.
    ///
    /// Applied directly rather than through the undo stack: the register is a consequence of the move,
    /// which stepping back already undoes.
    /// </summary>
    private void ReanchorAfterGesture(IEnumerable<string> ids)
    {
        if (_editModel is null) return;
        foreach (var id in ids)
        {
            var element = _editModel.Find(id);
            // Elements that are missing, unpinned, the backdrop itself, or on a board without a
            // photo fit are skipped, so mixed selections need no filtering before the call.
            if (element is null || element.PhotoAnchor is null ||
                element is BackgroundElement || !TryGetPhotoFrame(element.Board, out var frame)) continue;
            // The new anchor is worked out from the element's current box, so it records where the
            // gesture left the element.
            _editModel.Replace(element with
            {
                PhotoAnchor = PhotoAnchorGeometry.AnchorFor(element.X, element.Y, element.Width, element.Height, frame)
            });
        }
    }

    private void SetPhotoAnchor(string id, bool pinned)
    {
        if (!pinned)
        {
            // Unpinning needs no photo frame, so it works even after the backdrop stops being a
            // photograph; the element's box is not touched.
            Commit<LayoutElement>(id, e => e with { PhotoAnchor = null });
            SetStatus("Unpinned. The element stays where it is and no longer follows the photo.");
            return;
        }

        var element = _editModel?.Find(id);
        if (element is null || !TryGetPhotoFrame(element.Board, out var frame))
        {
            SetStatus("There is no backdrop photo to pin this to.");
            return;
        }
        // The frame is found once, outside the update, and the anchor is computed from the element
        // passed in by Commit, so it matches the element as committed.
        Commit<LayoutElement>(id, e => e with
        {
            PhotoAnchor = PhotoAnchorGeometry.AnchorFor(e.X, e.Y, e.Width, e.Height, frame)
        });
        SetStatus("Pinned to the photo. Moving or resizing the backdrop now carries it along.");
    }

    /// <summary>Pins or unpins the whole selection as one undo step.</summary>
    private void SetSelectionPhotoAnchor(bool pinned)
    {
        if (_editModel is null) return;
        // The backdrop is dropped from the selection first, since there is nothing behind it to
        // pin to.
        var items = SelectionRecords().Where(item => item.Element is not BackgroundElement).ToList();
        if (pinned)
        {
            // Pinning keeps only elements whose board has a photo fit. Unpinning keeps every
            // non-backdrop element, photo or not.
            items = items.Where(item => TryGetPhotoFrame(item.Element.Board, out _)).ToList();
            if (items.Count == 0)
            {
                SetStatus("There is no backdrop photo to pin this to.");
                return;
            }
        }
        foreach (var (_, element) in items)
        {
            PhotoAnchor? anchor = null;
            // The frame is looked up again for each element, because the elements may sit on
            // different boards with different fits.
            if (pinned && TryGetPhotoFrame(element.Board, out var frame))
                anchor = PhotoAnchorGeometry.AnchorFor(element.X, element.Y, element.Width, element.Height, frame);
            _editModel.Replace(element with { PhotoAnchor = anchor });
        }
        // items still hold the elements as they were before the replacements above, and these are
        // what CommitElementChange receives to make the single step.
        CommitElementChange(items);
        SetStatus(pinned ? "Pinned " + Describe(items.Count) + " to the photo."
                         : "Unpinned " + Describe(items.Count) + " from the photo.");
    }

    /// <summary>
    /// The anchor rows of an element's properties. They are offered only where a photograph is actually
    /// behind the element, because an anchor is a position on that photograph.
    /// </summary>
    private void AddPhotoAnchorRows(string id, LayoutElement element)
    {
        // The backdrop itself has nothing behind it to anchor to.
        if (element is BackgroundElement || !CanAnchorToPhoto(element.Board)) return;
        // Checking or unchecking the row goes through SetPhotoAnchor for this one element.
        AddCheckRow("Pinned to the photo", element.PhotoAnchor is not null, on => SetPhotoAnchor(id, on),
            "Registers the element against the backdrop photograph's own pixels, so moving or resizing " +
            "the backdrop carries it along. Nothing moves when it is pinned; what changes is what happens " +
            "the next time the backdrop does.");
        // The fixed row appears only while the element is pinned.
        if (element.PhotoAnchor is { } anchor)
            AddFixedRow("On the photo", DescribeAnchor(anchor),
                "Where this sits on the backdrop image, in that image's own pixels. It follows the element, so " +
                "dragging the element re-registers it here.");
    }

    /// <summary>
    /// Each value is rounded to whole pixels, so an anchor of 120.4 by 80.6 at 10.2, 19.7 shows as
    /// "120 x 81 px at 10, 20".
    /// </summary>
    private static string DescribeAnchor(PhotoAnchor anchor)
        => $"{anchor.Width:0} x {anchor.Height:0} px at {anchor.X:0}, {anchor.Y:0}";

    // --- Arranging -----------------------------------------------------------------------

    // Stacking changes the order of the element list, which is where the rendering gets its order, so a
    // move commits rather than previewing. The selected pieces keep their relative order.

    private void OnMenuArrangeBringToFront(object sender, RoutedEventArgs e) => Restack(toFront: true);
    private void OnMenuArrangeBringForward(object sender, RoutedEventArgs e) => RestackOneStep(towardsFront: true);
    private void OnMenuArrangeSendBackward(object sender, RoutedEventArgs e) => RestackOneStep(towardsFront: false);
    private void OnMenuArrangeSendToBack(object sender, RoutedEventArgs e) => Restack(toFront: false);
    private void OnMenuArrangeAlignLeft(object sender, RoutedEventArgs e) => Align(AlignEdge.Left);
    private void OnMenuArrangeAlignCentre(object sender, RoutedEventArgs e) => Align(AlignEdge.CentreX);
    private void OnMenuArrangeAlignRight(object sender, RoutedEventArgs e) => Align(AlignEdge.Right);
    private void OnMenuArrangeAlignTop(object sender, RoutedEventArgs e) => Align(AlignEdge.Top);
    private void OnMenuArrangeAlignMiddle(object sender, RoutedEventArgs e) => Align(AlignEdge.CentreY);
    private void OnMenuArrangeAlignBottom(object sender, RoutedEventArgs e) => Align(AlignEdge.Bottom);
    private void OnMenuArrangeDistributeHorizontally(object sender, RoutedEventArgs e) => Distribute(horizontally: true);
    private void OnMenuArrangeDistributeVertically(object sender, RoutedEventArgs e) => Distribute(horizontally: false);

    private void Restack(bool toFront)
    {
        if (_editModel is null || _selected.Count == 0) return;
        // The end of the list is the front. With order A B C D and B, D selected, bringing them to
        // the front gives A C B D, and sending them to the back gives B D A C.
        var all = _editModel.Elements.Select(e => e.Id).ToArray();
        // Selected ids that are not in the model drop out here, so the count in the status is of
        // elements actually moved.
        var sel = all.Where(_selected.Contains).ToArray();
        var rest = all.Where(id => !_selected.Contains(id)).ToArray();
        var after = toFront ? rest.Concat(sel).ToArray() : sel.Concat(rest).ToArray();
        ApplyElementOrder(after, (toFront ? "Brought " : "Sent ") + Describe(sel.Length) +
            (toFront ? " to the front." : " to the back."));
    }

    private void RestackOneStep(bool towardsFront)
    {
        if (_editModel is null || _selected.Count == 0) return;
        var elements = _editModel.Elements.Select(e => e.Id).ToArray();
        // The one-step move is left to ElementOrder. The status counts the whole selection,
        // whether or not every piece could move.
        var after = ElementOrder.MoveSelectionOneStep(elements, _selected, towardsFront);
        ApplyElementOrder(after, (towardsFront ? "Brought " : "Sent ") + Describe(_selected.Count) +
            (towardsFront ? " forward." : " backward."));
    }

    /// <summary>The one place an order change is made, as a single undo step.</summary>
    private bool ApplyElementOrder(IReadOnlyList<string> after, string status)
    {
        if (_editModel is null) return false;
        var before = _editModel.Elements.Select(e => e.Id).ToArray();
        // A bad order must not silently lose or duplicate a card — drop the whole step rather than
        // apply a partial list.
        if (after.Count != before.Length
            || after.Distinct(StringComparer.Ordinal).Count() != before.Length
            || after.Any(id => _editModel.Find(id) is null)
            || after.SequenceEqual(before)) return false;

        // The model is reordered before the undo action is pushed, and the action keeps both
        // orders so that it can step either way.
        _editModel.Reorder(after);
        _undo.Push(new ElementOrderAction(_editModel, before, after));
        AfterStructuralEdit(status);
        return true;
    }

    /// <summary>
    /// Lines the selection up on one side, against the extent of that selection rather than the canvas.
    /// </summary>
    private void Align(AlignEdge edge)
    {
        // Aligning one element is meaningless, so at least two selected ids and two records must
        // be present.
        if (_editModel is null || _selected.Count < 2) return;
        var items = SelectionRecords();
        if (items.Count < 2) return;
        var boxes = items.Select(item => ElementBounds.Of(item.Element)).ToArray();
        var left = boxes.Min(box => box.X);
        var right = boxes.Max(box => box.Right);
        var top = boxes.Min(box => box.Y);
        var bottom = boxes.Max(box => box.Bottom);
        // The centres are midpoints of the selection's overall extent. Boxes at X 10, width 20 and
        // X 50, width 40 give left 10, right 90 and centre 50.
        var centreX = (left + right) / 2;
        var centreY = (top + bottom) / 2;

        foreach (var (id, element) in items)
        {
            var box = ElementBounds.Of(element);
            // With the two boxes above, centring gives X 40 and X 30, and right alignment gives X
            // 70 and X 50. Only one axis changes, and the default arm covers Bottom.
            var target = edge switch
            {
                AlignEdge.Left => box with { X = left },
                AlignEdge.CentreX => box with { X = centreX - box.Width / 2 },
                AlignEdge.Right => box with { X = right - box.Width },
                AlignEdge.Top => box with { Y = top },
                AlignEdge.CentreY => box with { Y = centreY - box.Height / 2 },
                _ => box with { Y = bottom - box.Height },
            };
            _editModel.SetBounds(id, target);
        }

        // items still hold the elements from before SetBounds, which is what CommitElementChange
        // is given. The resize handles are then redrawn around the moved selection.
        CommitElementChange(items);
        UpdateResizeHandles();
        SetStatus("Aligned " + Describe(items.Count) + ".");
    }
}
