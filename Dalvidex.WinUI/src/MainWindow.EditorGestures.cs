/*
 * Handles the editor's pointer and keyboard gestures: dragging selected elements with guide or
 * grid snapping, rubber-band selection, arrow-key nudges, deletion, undo and redo, plus dropped
 * files, the machine gallery, the built-in layout reset and switching which board the keyboard
 * drives. Every move gesture follows the same order. It first records a list of "before" element
 * snapshots, then moves elements live through MoveDuringDrag without touching history, and finally
 * hands the snapshots to CommitElementChange, which pushes one undo entry for whatever really
 * changed. The shared state is _editModel, _selected, _undo and the gesture snapshots _dragBefore
 * and _nudgeBefore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Path = System.IO.Path;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using UIElement = Microsoft.UI.Xaml.UIElement;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Offsets are measured from _dragOrigin and added to each element's snapshot position, not its
    /// current one, so every move event places elements afresh from the gesture start and rounding
    /// never accumulates. For example, with origin (100,100), pointer (107,95) and a snapshot X of
    /// 40, the raw X is 47 before snapping.
    /// </summary>
    private void OnAdornerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging || _editModel is null)
        {
            return;
        }

        var point = e.GetCurrentPoint(Cabinet.EditorLayer).Position;
        var dx = point.X - _dragOrigin.X;
        var dy = point.Y - _dragOrigin.Y;
        // Returning before _dragMoved is set means a press and release with no motion commits
        // nothing.
        if (dx == 0 && dy == 0)
        {
            return;
        }

        // A lone element snaps against the guides of every other element and the canvas edges; a
        // group only moves by a grid-snapped offset.
        if (_dragBefore.Count == 1)
        {
            var (only, element) = _dragBefore[0];
            var size = ElementBounds.Of(element);
            var snap = AlignmentGuides.Snap(size, element.X + dx, element.Y + dy,
                OtherBounds(only), _editModel.CanvasWidth, _editModel.CanvasHeight);
            DrawGuides(snap.VerticalLine, snap.HorizontalLine);

            var raw = new ElementBounds(element.X + dx, element.Y + dy, size.Width, size.Height);
            var grid = GridSnapPosition(raw);
            // Each axis is chosen separately: an axis where a guide line was found takes the guide
            // position, and the other axis falls back to the grid. With guide snapping off, the
            // grid position is used on both axes.
            var chosen = _snapToGuides
                ? new ElementBounds(
                    snap.VerticalLine.HasValue ? snap.X : grid.X,
                    snap.HorizontalLine.HasValue ? snap.Y : grid.Y,
                    size.Width, size.Height)
                : grid;
            MoveDuringDrag(only, chosen);
        }
        else
        {
            // Snapping a zero-size box placed at (dx, dy) snaps the offset itself. Every element
            // then moves by the same amount, so the group keeps its internal spacing exactly.
            var ideal = GridSnapPosition(new ElementBounds(dx, dy, 0, 0));
            foreach (var (id, original) in _dragBefore)
            {
                MoveDuringDrag(
                    id, new ElementBounds(original.X + ideal.X, original.Y + ideal.Y, original.Width, original.Height));
            }
        }

        _dragMoved = true;
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the model, the cabinet preview and the selection adorner in step for one element. It
    /// pushes no undo entry, so callers must commit through CommitElementChange afterwards. Sizes
    /// are clamped so a negative width or height never reaches the rectangle.
    /// </summary>
    private void MoveDuringDrag(string id, ElementBounds bounds)
    {
        _editModel!.SetBounds(id, bounds);
        Cabinet.PreviewBounds(id, bounds);
        if (_adorners.TryGetValue(id, out var adorner))
        {
            Canvas.SetLeft(adorner, bounds.X);
            Canvas.SetTop(adorner, bounds.Y);
            adorner.Width = Math.Max(0, bounds.Width);
            adorner.Height = Math.Max(0, bounds.Height);
        }
    }

    /// <summary>
    /// Undo history is written only if the pointer actually moved. The snapshot list is replaced
    /// with a fresh empty one so the next gesture starts without stale records.
    /// </summary>
    private void OnAdornerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        if (sender is Rectangle adorner)
        {
            adorner.ReleasePointerCapture(e.Pointer);
        }

        ClearGuides();

        if (_dragMoved)
        {
            CommitElementChange(_dragBefore);
        }

        _dragBefore = new List<(string Id, LayoutElement Before)>();
        e.Handled = true;
    }

    /// <summary>
    /// Ordinal comparison of Ids, so only the dragged element itself is excluded from snapping
    /// targets. This yields an empty sequence when no layout is loaded.
    /// </summary>
    private IEnumerable<ElementBounds> OtherBounds(string exceptId)
    {
        return _editModel is null
            ? []
            : _editModel.Elements.Where(element => !string.Equals(element.Id, exceptId, StringComparison.Ordinal))
                .Select(ElementBounds.Of);
    }

    /// <summary>
    /// A press counts only when it lands directly on the layer background; presses on adorners or
    /// other children have a different OriginalSource and are left to their own handlers.
    /// </summary>
    private void OnEditorLayerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_editMode || !ReferenceEquals(e.OriginalSource, Cabinet.EditorLayer))
        {
            return;
        }

        var point = e.GetCurrentPoint(Cabinet.EditorLayer);
        if (point.Properties.IsRightButtonPressed)
        {
            // The context menu is suppressed in the middle of a drag or a band selection so a
            // second button cannot interrupt that gesture.
            if (_dragging || _marqueeActive || _editModel is null)
            {
                return;
            }

            ShowCanvasContextMenu(Cabinet.EditorLayer, point.Position);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A held pattern is applied to the empty spot rather than turning into a
        // selection band.
        if (_formatPainter.IsArmed)
        {
            PaintFormatOnEmptyCanvas();
            e.Handled = true;
            return;
        }

        BeginMarquee(e);
        e.Handled = true;
    }

    /// <summary>
    /// Both brushes are created once and cached. The band fill is the accent colour at alpha 40 of
    /// 255. Shift at press time decides whether the band adds to the selection or replaces it.
    /// </summary>
    private void BeginMarquee(PointerRoutedEventArgs e)
    {
        if (!e.GetCurrentPoint(Cabinet.EditorLayer).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _selectionStroke ??= ResourceBrush("AccentBrush");
        _marqueeFill ??= new SolidColorBrush(
            Windows.UI.Color.FromArgb(40, _selectionStroke.Color.R, _selectionStroke.Color.G, _selectionStroke.Color.B));
        _marqueeActive = true;
        _marqueeAddsToSelection = (e.KeyModifiers & VirtualKeyModifiers.Shift) != 0;
        _marqueeStart = e.GetCurrentPoint(Cabinet.EditorLayer).Position;
        _marquee = new Rectangle
        {
            Stroke = _selectionStroke,
            StrokeThickness = EditorChromeScale,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Fill = _marqueeFill,
            IsHitTestVisible = false,
            Width = 0,
            Height = 0,
        };
        Canvas.SetLeft(_marquee, _marqueeStart.X);
        Canvas.SetTop(_marquee, _marqueeStart.Y);
        Canvas.SetZIndex(_marquee, OverlayFurnitureZIndex);
        Cabinet.EditorLayer.Children.Add(_marquee);
        // Capturing the pointer keeps move and release events arriving even when the pointer
        // leaves the layer.
        Cabinet.EditorLayer.CapturePointer(e.Pointer);
    }

    private void OnEditorLayerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_marqueeActive || _marquee is null)
        {
            return;
        }

        var point = e.GetCurrentPoint(Cabinet.EditorLayer).Position;
        // Taking the minimum corner and absolute sizes normalises the band, so dragging up or left
        // still gives a positive width and height.
        Canvas.SetLeft(_marquee, Math.Min(point.X, _marqueeStart.X));
        Canvas.SetTop(_marquee, Math.Min(point.Y, _marqueeStart.Y));
        _marquee.Width = Math.Abs(point.X - _marqueeStart.X);
        _marquee.Height = Math.Abs(point.Y - _marqueeStart.Y);
    }

    private void OnEditorLayerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_marqueeActive)
        {
            return;
        }

        _marqueeActive = false;
        Cabinet.EditorLayer.ReleasePointerCapture(e.Pointer);
        // The band is read from the rectangle before it is removed; with no rectangle it stays
        // zero-sized and is treated as a click.
        var band = _marquee is null
            ? default
            : new ElementBounds(Canvas.GetLeft(_marquee), Canvas.GetTop(_marquee), _marquee.Width, _marquee.Height);
        if (_marquee is not null)
        {
            Cabinet.EditorLayer.Children.Remove(_marquee);
            _marquee = null;
        }

        // In extract mode the band goes to extraction instead of selecting anything.
        if (_extracting)
        {
            ExtractAsync(band);
            return;
        }

        // Only a band under 3 units in both directions counts as a click. A 2-by-50 band still
        // selects.
        if (band.Width < 3 && band.Height < 3)
        {
            if (!_marqueeAddsToSelection)
            {
                ClearSelection();
            }

            return;
        }

        if (!_marqueeAddsToSelection)
        {
            _selected.Clear();
        }

        IEnumerable<LayoutElement> hits = _editModel?.Elements ?? [];
        foreach (var element in hits)
        {
            // Locked elements and elements outside the focused board are never band-selected. The
            // Contains check stops a Shift band from adding an Id twice.
            if (_editModel is not null && !_editModel.IsLocked(element) && InFocusedBoard(element) &&
                band.Intersects(ElementBounds.Of(element)) && !_selected.Contains(element.Id))
            {
                _selected.Add(element.Id);
            }
        }

        OnSelectionChanged(true);
    }

    /// <summary>
    /// The first nudge of a burst snapshots the selection; later nudges reuse that snapshot so the
    /// whole burst undoes as one step. Unlike a drag, each nudge moves from the element's current
    /// position.
    /// </summary>
    private void Nudge(double dx, double dy)
    {
        if (_editModel is null || _selected.Count == 0)
        {
            return;
        }

        if (_nudgeBefore.Count == 0)
        {
            _nudgeBefore = SelectionRecords();
        }

        foreach (var id in _selected)
        {
            var element = _editModel.Find(id);
            if (element is not null && !_editModel.IsLocked(element))
            {
                MoveDuringDrag(id, new ElementBounds(element.X + dx, element.Y + dy, element.Width, element.Height));
            }
        }

        UpdateResizeHandles();
    }

    private void FinishNudgeBurst(VirtualKey? releasedKey = null)
    {
        // A key release ends the burst only for an arrow key, so releasing a modifier mid-burst
        // keeps it open; a call with no key always ends it.
        if (releasedKey is { } and not (VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down))
        {
            return;
        }

        if (_nudgeBefore.Count == 0)
        {
            return;
        }

        // The field is emptied before committing so the next arrow press starts a new snapshot.
        var before = _nudgeBefore;
        _nudgeBefore = [];
        CommitElementChange(before);
    }

    private void DeleteSelection()
    {
        if (_editModel is null || _selected.Count == 0)
        {
            return;
        }

        // All indices are captured before any removal, so they refer to the original order and let
        // undo reinsert each element where it was.
        var removed = new List<(int Index, LayoutElement Element)>();
        foreach (var id in _selected)
        {
            var element = _editModel.Find(id);
            if (element is not null && !_editModel.IsLocked(element))
            {
                removed.Add((_editModel.IndexOf(id), element));
            }
        }

        // When every selected element is locked, nothing is removed and no undo entry is pushed.
        if (removed.Count == 0)
        {
            SetStatus("Nothing in the selection can be deleted.");
            return;
        }

        foreach (var (_, element) in removed)
        {
            _editModel.Remove(element.Id);
        }

        _selected.Clear();
        _undo.Push(new ElementAddRemoveAction(_editModel, removed, added: false));
        AfterStructuralEdit("Deleted " + Describe(removed.Count) + ".");
    }

    /// <summary>
    /// Pairs each selected Id with the element object the model holds now, dropping Ids it cannot
    /// find. CommitElementChange later compares these objects with whatever Find returns then.
    /// </summary>
    private List<(string Id, LayoutElement Element)> SelectionRecords()
    {
        return _selected
            .Select(id => (Id: id, Element: _editModel?.Find(id)))
            .Where(item => item.Element is not null)
            .Select(item => (item.Id, item.Element!))
            .ToList();
    }

    /// <summary>
    /// An element counts as changed only if the current object is neither the same reference nor
    /// equal to the snapshot by ==. Elements that have vanished since the snapshot are skipped.
    /// With no changes, nothing is pushed or redrawn.
    /// </summary>
    private void CommitElementChange(IReadOnlyList<(string Id, LayoutElement Before)> before)
    {
        if (_editModel is null)
        {
            return;
        }

        var changes = new List<(LayoutElement Before, LayoutElement After)>();
        foreach (var (id, original) in before)
        {
            var current = _editModel.Find(id);
            if (current is not null && !ReferenceEquals(current, original) && current != original)
            {
                changes.Add((original, current));
            }
        }

        if (changes.Count == 0)
        {
            return;
        }

        // Re-anchoring can replace elements again, so the After values are re-read from the model
        // afterwards; if an element is no longer found, the earlier object is kept.
        ReanchorAfterGesture(changes.Select(item => item.After.Id));
        changes = changes.Select(item => (item.Before, After: _editModel.Find(item.After.Id) ?? item.After)).ToList();
        _undo.Push(new ElementReplaceAction(_editModel, changes));
        MarkDirty();
        RenderWorkingLayout();
        RebuildElementList();
        UpdateEditMenuState();
        RefreshPropertyDockValues();
    }

    /// <summary>
    /// Shared tail for edits that add or remove elements: refresh the view and the list, then
    /// report the status.
    /// </summary>
    private void AfterStructuralEdit(string status)
    {
        MarkDirty();
        RenderWorkingLayout();
        RebuildElementList();
        OnSelectionChanged(true);
        SetStatus(status);
    }

    private static string Describe(int count) => count == 1 ? "1 element" : $"{count} elements";

    private void UndoEdit()
    {
        // An open nudge burst is committed first, so pending arrow moves become their own entry
        // and this undo reverts them rather than an older step underneath them.
        FinishNudgeBurst();
        if (!_undo.Undo())
        {
            SetStatus("There is nothing to undo.");
            return;
        }

        AfterHistoryStep("Undone.");
    }

    private void RedoEdit()
    {
        FinishNudgeBurst();
        if (!_undo.Redo())
        {
            SetStatus("There is nothing to redo.");
            return;
        }

        AfterHistoryStep("Redone.");
    }

    private void AfterHistoryStep(string status)
    {
        // If the step removed the skin that was active, the active skin is cleared so it no longer
        // points at a missing skin.
        if (_activeSkinId is { } active && _editModel?.ToManifest().Skins.All(skin => skin.Id != active) == true)
        {
            _activeSkinId = null;
        }

        // Selected Ids that the restored layout no longer contains are dropped before the
        // selection is redrawn.
        _selected.RemoveAll(id => _editModel?.Find(id) is null);
        MarkDirty();
        RenderWorkingLayout();
        RebuildCabinetStyleChrome();
        RebuildElementList();
        OnSelectionChanged(true);
        SetStatus(status);
    }

    private void OnMenuDeveloperFactoryResetLayouts(object sender, RoutedEventArgs e)
    {
        _ = FactoryResetLayoutsAsync();
    }

    /// <summary>
    /// The reset runs off the UI thread, then the thumbnail of each updated file is refreshed one
    /// at a time. Only the listed IO, access, JSON and format exceptions are turned into an error
    /// notice.
    /// </summary>
    private async Task FactoryResetLayoutsAsync()
    {
        try
        {
            var summary = await Task.Run(() => BundleRepository.FactoryResetLayouts(LayoutsFolder));
            foreach (var path in summary.Updated)
            {
                await RefreshThumbnailAsync(path);
            }

            ShowLayoutResetSummary(
                InfoBarSeverity.Success,
                "Built-in layouts reset",
                $"{summary.Updated.Count} file{Plural(summary.Updated.Count)} updated, {summary.Unchanged.Count} already up to date.");
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            ShowLayoutResetSummary(InfoBarSeverity.Error, "Layout reset failed", error.Message);
        }
    }

    private void ShowLayoutResetSummary(InfoBarSeverity severity, string title, string message)
    {
        NoticeBar.Severity = severity;
        NoticeBar.Title = title;
        NoticeBar.Message = message;
        NoticeBar.IsOpen = true;
        ApplyNoticeVisibility();
    }

    /// <summary>
    /// In kiosk mode the window never accepts dropped files.
    /// </summary>
    private void InitialiseFileDrop()
    {
        if (_modeRequest.Kiosk)
        {
            return;
        }

        RootGrid.AllowDrop = true;
        RootGrid.DragOver += OnWindowDragOver;
        RootGrid.Drop += OnWindowDrop;
    }

    /// <summary>
    /// Only file drags are offered the Copy operation and a caption; anything else is left
    /// unhandled.
    /// </summary>
    private void OnWindowDragOver(object sender, DragEventArgs e)
    {
        if (!IsExternalFileDrag(e))
        {
            return;
        }

        e.AcceptedOperation = DataPackageOperation.Copy;
        if (e.DragUIOverride is not null)
        {
            e.DragUIOverride.Caption = "Open in DALVIDEX";
            e.DragUIOverride.IsContentVisible = true;
        }

        e.Handled = true;
    }

    private async void OnWindowDrop(object sender, DragEventArgs e)
    {
        if (!IsExternalFileDrag(e))
        {
            return;
        }

        // The deferral keeps the drop operation open across the await and is completed in the
        // finally block even if reading the items throws.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Only the first item with a non-blank path is opened; the others are ignored.
            var path = items.Select(item => item.Path).FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
            if (path is not null)
            {
                OpenPath(path);
            }
        }
        finally
        {
            deferral.Complete();
        }
    }

    // True only for a drag whose payload is files. Button drags also pass over
    // RootGrid, so absence of a "not ours" flag must never stand in for proof.
    private bool IsExternalFileDrag(DragEventArgs e)
    {
        return _draggingInsertKind is null && e.DataView.Contains(StandardDataFormats.StorageItems);
    }

    private void OnMenuFileBrowseMachines(object sender, RoutedEventArgs e)
    {
        ShowMachineGallery();
    }

    private void OnWelcomeBrowseMachines(object sender, RoutedEventArgs e)
    {
        ShowMachineGallery();
    }

    /// <summary>
    /// Scans the library root off the UI thread and shows what it found. A scan
    /// failure -- a root that appeared unreadable after the dialog opened -- is
    /// reported in the overlay rather than closing it.
    /// </summary>
    private async void ShowMachineGallery()
    {
        // The version token rises on every open and on every hide. Each scan keeps its own copy
        // and checks it after the await, so only the most recent scan may fill the grid.
        var version = ++_galleryLoadVersion;
        ReleaseHeldInputs();
        MachineGalleryGrid.ItemsSource = null;
        MachineGalleryEmpty.Text = "No machine layouts were found.";
        MachineGalleryEmpty.Visibility = Visibility.Collapsed;
        MachineGalleryProgress.Visibility = Visibility.Visible;
        MachineGalleryOverlay.Visibility = Visibility.Visible;
        try
        {
            var entries = await Task.Run(() => MachineLibrary.Scan(_settings));

            // A second open, or closing it, supersedes this scan; a thumbnail
            // created for the abandoned list would only be an orphan in memory.
            if (version != _galleryLoadVersion)
            {
                return;
            }

            foreach (var entry in entries)
            {
                if (entry.ThumbnailPath is { } thumbnail)
                {
                    // GetFullPath turns a relative thumbnail path into the absolute form that
                    // UriKind.Absolute requires.
                    entry.Thumbnail = new BitmapImage(new Uri(Path.GetFullPath(thumbnail), UriKind.Absolute));
                }
            }

            MachineGalleryGrid.ItemsSource = entries;
            MachineGalleryEmpty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MachineGalleryEmpty.Text = "The machine library could not be read.";
            MachineGalleryEmpty.Visibility = Visibility.Visible;
        }
        finally
        {
            // A superseded scan must not hide the spinner, because that spinner now belongs to the
            // newer scan.
            if (version == _galleryLoadVersion)
            {
                MachineGalleryProgress.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void OnMachineGalleryClose(object sender, RoutedEventArgs e)
    {
        HideMachineGallery();
    }

    private void HideMachineGallery()
    {
        // Bumping the version makes any scan still running discard its results. Focus returns to
        // RootGrid so its key handlers receive keys again.
        _galleryLoadVersion++;
        MachineGalleryOverlay.Visibility = Visibility.Collapsed;
        RootGrid.Focus(FocusState.Programmatic);
    }

    private void OnMachineGalleryItemClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not MachineLibraryEntry entry)
        {
            return;
        }

        HideMachineGallery();
        OpenPath(entry.BundlePath);
    }

    /// <summary>
    /// This can be 0 when the top box is focused, whereas _activeBoard only ever holds a player
    /// station.
    /// </summary>
    internal int ActiveBoard => _focusedBoard;

    internal event EventHandler? ActiveBoardChanged;

    /// <summary>
    /// Passing handledEventsToo makes key events still arrive after a child control has marked them
    /// handled.
    /// </summary>
    private void RegisterCabinetInputHandlers()
    {
        RootGrid.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler(OnRootKeyDown), handledEventsToo: true);
        RootGrid.AddHandler(UIElement.KeyUpEvent,
            new KeyEventHandler(OnRootKeyUp), handledEventsToo: true);
        SeatPlayerAtFirstStation();
    }

    private void SeatPlayerAtFirstStation()
    {
        // Stations are taken in board-number order, and the lowest one becomes the starting
        // station. With no stations, the board-selection event is never subscribed.
        foreach (var station in _host.Profile.Stations.OrderBy(station => station.Board))
        {
            _playerBoards.Add(station.Board);
        }

        if (_playerBoards.Count == 0)
        {
            return;
        }

        _activeBoard = _playerBoards[0];
        _focusedBoard = _activeBoard;
        Cabinet.ActiveBoard = _focusedBoard;
        Cabinet.BoardSelected += (_, board) => SetActiveBoard(board);
    }

    private void SetActiveBoard(int board)
    {
        // Board 0 is always accepted, while any other board must belong to a player station.
        // Re-selecting the focused board changes nothing and raises no event.
        if (board == _focusedBoard ||
            (board != 0 && !_playerBoards.Contains(board)))
        {
            return;
        }

        _focusedBoard = board;
        Cabinet.ActiveBoard = board;
        // Focusing board 0 leaves _activeBoard on the last station, which is where the keyboard
        // returns to.
        if (board == 0)
        {
            SetStatus(
                "The top box is selected. It has no player buttons because its buttons are the operator's inside the cabinet. Tab returns to a station.");
        }
        else
        {
            _activeBoard = board;
            // Stations are numbered from 1 by their place in the sorted list. With boards [2, 3,
            // 5], choosing board 5 reports station 3 of 3.
            SetStatus(
                "The keyboard now plays station " +
                (_playerBoards.IndexOf(board) + 1) + " of " + _playerBoards.Count +
                ". Tab and Shift+Tab move between them.");
        }

        ActiveBoardChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A press adds the (input, board) pair and a release removes it, so the collection tracks the
    /// inputs the pointer is holding on each board.
    /// </summary>
    private void TrackPointerHeldInput(string input, bool down, int board)
    {
        if (down)
        {
            _pointerHeldInputs.Add((input, board));
        }
        else
        {
            _pointerHeldInputs.Remove((input, board));
        }
    }

    private void AttachIslandKeyboard()
    {
        // This attaches only once, and quietly does nothing until the window's content island
        // exists, so it is safe to call again later.
        if (_keyboardSource is not null || RootGrid.XamlRoot?.ContentIsland is not { } island)
        {
            return;
        }

        _keyboardSource = InputKeyboardSource.GetForIsland(island);
        _keyboardSource.KeyDown += OnIslandKeyDown;
        _keyboardSource.KeyUp += OnIslandKeyUp;
    }

    private void OnIslandKeyDown(InputKeyboardSource sender, KeyEventArgs args)
    {
        args.Handled = PressKey(args.VirtualKey);
    }

    private void OnIslandKeyUp(InputKeyboardSource sender, KeyEventArgs args)
    {
        // An arrow release closes the nudge burst before the key release itself is handled.
        FinishNudgeBurst(args.VirtualKey);
        args.Handled = ReleaseKey(args.VirtualKey);
    }

    private void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // PressKey runs even for events that are already handled, and an earlier Handled value is
        // never cleared.
        e.Handled = PressKey(e.Key) || e.Handled;
    }
}
