/*
 * Handles the editing side of the window: resizing the selection with eight grips, importing
 * sprite images with their backing keyed out, keyboard shortcuts, the transparent hit-target layer
 * over the cabinet, and the element list beside it. The selection lives in _selected, and
 * OnSelectionChanged is the one place that widens it to whole groups and then refreshes strokes,
 * outlines, grips, the property dock, menu state and, when asked, the list. A resize is recorded
 * on press, previewed on each move from the total pointer offset, and committed on release from
 * the snapshot taken at press. Flags on the list stop selection changes made by code from echoing
 * back into _selected.
 */
using System.Collections.ObjectModel;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Controls;
using Dalvidex.WinUI.Rendering;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace Dalvidex.WinUI;

#pragma warning disable CA1001 // IDisposable is on the partial half carrying the fields it owns
public sealed partial class MainWindow
#pragma warning restore CA1001
{
    // VirtualKey has no names for the bracket keys (VK_OEM_4 and VK_OEM_6).
    private const VirtualKey OpenBracketKey = (VirtualKey)219;
    private const VirtualKey CloseBracketKey = (VirtualKey)221;

    /// <summary>
    /// Puts the eight grips around the box from ResizeTargetBounds, or hides them all when there is
    /// none; it runs after every selection change and every drag step, so the grips follow the live
    /// frame.
    /// </summary>
    private void UpdateResizeHandles()
    {
        ElementBounds bounds;
        if (ResizeTargetBounds() is { } combined)
        {
            bounds = combined;
        }
        else
        {
            foreach (var grip in _grips.Values)
            {
                grip.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // Grown along with the rest of the editor chrome so the grips keep their size on the growing cabinet.
        var size = 9 * EditorChromeScale;
        // Sizes one grip, scales its outline and centres it on the given point: at scale 1 a
        // 9-unit grip centred on (100, 50) gets its top-left at (95.5, 45.5).
        void Place(ResizeGrip position, double centreX, double centreY)
        {
            var grip = _grips[position];
            grip.Width = size;
            grip.Height = size;
            if (grip.Content is Rectangle square)
            {
                square.StrokeThickness = EditorChromeScale;
            }

            Canvas.SetLeft(grip, centreX - (size / 2));
            Canvas.SetTop(grip, centreY - (size / 2));
            grip.Visibility = Visibility.Visible;
        }

        // Corners sit on the box extremes and side grips on edge midpoints: for bounds (10, 20,
        // 100, 40) North lands at (60, 20) and East at (110, 40).
        Place(ResizeGrip.NorthWest, bounds.X, bounds.Y);
        Place(ResizeGrip.North, bounds.X + (bounds.Width / 2), bounds.Y);
        Place(ResizeGrip.NorthEast, bounds.Right, bounds.Y);
        Place(ResizeGrip.East, bounds.Right, bounds.Y + (bounds.Height / 2));
        Place(ResizeGrip.SouthEast, bounds.Right, bounds.Bottom);
        Place(ResizeGrip.South, bounds.X + (bounds.Width / 2), bounds.Bottom);
        Place(ResizeGrip.SouthWest, bounds.X, bounds.Bottom);
        Place(ResizeGrip.West, bounds.X, bounds.Y + (bounds.Height / 2));
    }

    /// <summary>
    /// A resize starts only in edit mode with a model, a grip whose Tag names its position, and a
    /// box to resize. The press point and start bounds are kept so every later move is measured
    /// from the press, not from the previous move. The selection's records are snapshotted for both
    /// multi-element scaling and the commit. Capturing the pointer keeps move and release events on
    /// this grip when the cursor leaves it.
    /// </summary>
    private void OnGripPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_editMode || _editModel is null || sender is not CursorHandle grip || grip.Tag is not ResizeGrip which
            || ResizeTargetBounds() is not { } start)
        {
            return;
        }

        _resizing = true;
        _activeGrip = which;
        _resizeOrigin = e.GetCurrentPoint(Cabinet.EditorLayer).Position;
        _resizeStart = start;
        _resizeBefore = SelectionRecords();
        grip.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnGripMoved(object sender, PointerRoutedEventArgs e)
    {
        // An empty snapshot means no selected element was found at press, so there is nothing to
        // preview.
        if (!_resizing || _editModel is null || _resizeBefore.Count == 0)
        {
            return;
        }

        var point = e.GetCurrentPoint(Cabinet.EditorLayer).Position;
        // Shift keeps the aspect across the drag.
        var keepAspect = e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift);
        // Offsets are totals since the press: pressing at (200, 100) and moving to (230, 90) gives
        // dx 30 and dy -10 against _resizeStart, and the resized box is grid-snapped before use.
        var target = GridSnapBox(Resize(_resizeStart, _activeGrip, point.X - _resizeOrigin.X, point.Y - _resizeOrigin.Y, keepAspect));
        if (_resizeBefore.Count == 1)
        {
            // One element takes the grip's bounds directly, whatever its kind, so the live frame is
            // the committed result — exactly what releasing now makes.
            MoveDuringDrag(_resizeBefore[0].Item1, target);
        }
        else
        {
            // Several elements scale about the grabbed extents; each lands wherever that transform puts
            // it, so a move-only selection (starting size) holds still and a resize is proportional.
            foreach (var (selectedId, recorded) in _resizeBefore)
            {
                MoveDuringDrag(
                    selectedId,
                    ProportionalResize.ScaleWithin(ElementBounds.Of(recorded), _resizeStart, target)
                );
            }
        }

        // Grips are placed again on every move so they track the previewed bounds.
        UpdateResizeHandles();
        e.Handled = true;
    }

    /// <summary>
    /// _resizing is cleared before the commit so later move events are ignored. The snapshot from
    /// the press is the before state handed to CommitElementChange, since elements were already
    /// moved live during the drag. Emptying it afterwards leaves nothing for a stray move to act
    /// on.
    /// </summary>
    private void OnGripReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_resizing)
        {
            return;
        }

        _resizing = false;
        if (sender is CursorHandle grip)
        {
            grip.ReleasePointerCapture(e.Pointer);
        }

        CommitElementChange(_resizeBefore);
        _resizeBefore = [];
        e.Handled = true;
    }

    /// <summary>
    /// Resizes bounds by dragging one grip: edges the grip stands on move, the opposite edge stays put.
    /// A guard stops any axis from collapsing — the dragged edge halts where the box reaches a minimum
    /// size — and a corner drag that keeps the aspect sets the height from the width.
    /// </summary>
    private static ElementBounds Resize(ElementBounds start, ResizeGrip grip, double dx, double dy, bool keepAspect)
    {
        // A corner grip moves two edges and a side grip one, so North leaves left and right where
        // they started.
        var movesLeft = grip is ResizeGrip.NorthWest or ResizeGrip.West or ResizeGrip.SouthWest;
        var movesRight = grip is ResizeGrip.NorthEast or ResizeGrip.East or ResizeGrip.SouthEast;
        var movesTop = grip is ResizeGrip.NorthWest or ResizeGrip.North or ResizeGrip.NorthEast;
        var movesBottom = grip is ResizeGrip.SouthWest or ResizeGrip.South or ResizeGrip.SouthEast;

        // For a start of (10, 20, 100, 40), the East grip with dx 30 moves right from 110 to 140
        // and keeps left at 10, giving width 130.
        var left = movesLeft ? start.X + dx : start.X;
        var right = movesRight ? start.Right + dx : start.Right;
        var top = movesTop ? start.Y + dy : start.Y;
        var bottom = movesBottom ? start.Bottom + dy : start.Bottom;

        const double minSize = 8;
        // When the moving edge comes within 8 of the fixed edge, or crosses it, the moving edge is
        // clamped so the box never flips. With X 10, Right 110 and a West drag of dx 120, left
        // would be 130, so it is reset to 110 - 8 = 102.
        if (right - left < minSize)
        {
            if (movesLeft)
            {
                left = right - minSize;
            }
            else
            {
                // Otherwise right is the edge held at the minimum; for a North or South grip on a
                // box already narrower than 8, this widens it to 8.
                right = left + minSize;
            }
        }

        // The same guard runs vertically, clamping top when the grip moves it and bottom in every
        // other case.
        if (bottom - top < minSize)
        {
            if (movesTop)
            {
                top = bottom - minSize;
            }
            else
            {
                bottom = top + minSize;
            }
        }

        // Aspect is kept only for corner grips, where exactly one horizontal and one vertical edge
        // move; side grips and a start with zero width or height skip it, which also avoids
        // dividing by zero.
        if (keepAspect && movesLeft != movesRight && movesTop != movesBottom
            && start.Height > 0 && start.Width > 0)
        {
            var aspect = start.Width / start.Height;

            // Width follows the pointer and height is width/aspect.
            var height = Math.Max(minSize, (right - left) / aspect);

            // The new height goes to the vertical edge the corner owns, so the opposite edge stays
            // anchored and the pointer's vertical offset is dropped.
            if (movesTop)
            {
                top = bottom - height;
            }
            else
            {
                bottom = top + height;
            }
        }

        // Both dimensions are at least 8 here, from the guards above.
        return new ElementBounds(left, top, right - left, bottom - top);
    }

    private async void OnMenuAddLampFromSprites(object sender, RoutedEventArgs e) => await AddSpriteElementAsync(asButton: false);

    private async void OnMenuAddButtonFromSprites(object sender, RoutedEventArgs e) => await AddSpriteElementAsync(asButton: true);

    /// <summary>
    /// Chooses the status sentence from which sprites were keyed. A missing lit sprite counts as
    /// matching the dark one, so a single sprite reports either the keyed or the untouched message,
    /// and only a mixed pair reaches the last sentence.
    /// </summary>
    private static string KeyingNote(ImportedSprite dark, ImportedSprite? lit)
    {
        if (dark.Keyed && (lit is null || lit.Keyed))
        {
            return "The backing colour was keyed to transparency.";
        }

        if (!dark.Keyed && (lit is null || !lit.Keyed))
        {
            return "No flat backing colour was found, so the image went in untouched.";
        }

        return "One sprite's backing was keyed; the other had no flat backing and went in untouched.";
    }

    /// <summary>Picks one source image, starting wherever the layout lives.</summary>
    private string? PickSpriteFile(string title) =>
        FileDialog.PickSingleFile(
            WindowHandle,
            Path.GetDirectoryName(_layoutPath) ?? LayoutsLocation.Resolve(_settings),
            [
                ("Image files (*.png;*.jpg;*.jpeg)", "*.png;*.jpg;*.jpeg"),
                ("PNG image (*.png)", "*.png"),
                ("JPEG image (*.jpg;*.jpeg)", "*.jpg;*.jpeg"),
            ],
            title
        );

    /// <summary>
    /// Reads the file and keys its flat backing colour out to transparency, when it has one, then stores
    /// it among the layout's assets. Null, with a status message, when the file cannot be read or decoded.
    /// </summary>
    private async Task<ImportedSprite?> ImportKeyedSpriteAsync(string path)
    {
        byte[] source;
        try
        {
            source = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus($"Could not read {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }

        byte[]? keyed;
        try
        {
            // A null result means the image was left unkeyed and its original bytes are stored as
            // they are; any failure other than running out of memory is reported as an unreadable
            // image.
            keyed = await SpriteChromaKey.MakeKeyedPngAsync(source);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SetStatus($"{Path.GetFileName(path)} is not a readable PNG or JPEG image.");
            return null;
        }

        var bytes = keyed ?? source;

        // The sprite's native pixel size, read from the stored image.
        if (ImageDimensions.Read(bytes) is not (var nativeWidth, var nativeHeight))
        {
            SetStatus($"{Path.GetFileName(path)} is not a readable PNG or JPEG image.");
            return null;
        }

        // Keyed output is PNG and gets a new name: lamp.jpg becomes lamp-keyed.png, while an
        // unkeyed file keeps lamp.jpg. The value from AssetStore.Add goes into the sprite with its
        // native size and whether keying happened.
        var name = keyed is null ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path) + "-keyed.png";
        return new ImportedSprite(new AssetStore(_layoutAssets).Add(bytes, name), nativeWidth, nativeHeight, keyed is not null);
    }

    /// <summary>The most recently added selected element, for single-element property editing.</summary>
    private LayoutElement? PrimarySelection =>
        _selected.Count > 0 && _editModel is not null ? _editModel.Find(_selected[^1]) : null;

    /// <summary>
    /// Arrows nudge by 1 and Shift+arrows by 8. Ctrl+Shift+C and Ctrl+Shift+V are separate chords
    /// from Ctrl+C and Ctrl+V and copy and paste format. Ctrl+] calls RestackOneStep(true) and
    /// Ctrl+[ calls RestackOneStep(false).
    /// </summary>
    private void RegisterEditAccelerators()
    {
        AddEditKey(VirtualKey.Left, Windows.System.VirtualKeyModifiers.None, () => Nudge(-1, 0));
        AddEditKey(VirtualKey.Right, Windows.System.VirtualKeyModifiers.None, () => Nudge(1, 0));
        AddEditKey(VirtualKey.Up, Windows.System.VirtualKeyModifiers.None, () => Nudge(0, -1));
        AddEditKey(VirtualKey.Down, Windows.System.VirtualKeyModifiers.None, () => Nudge(0, 1));
        AddEditKey(VirtualKey.Left, Windows.System.VirtualKeyModifiers.Shift, () => Nudge(-8, 0));
        AddEditKey(VirtualKey.Right, Windows.System.VirtualKeyModifiers.Shift, () => Nudge(8, 0));
        AddEditKey(VirtualKey.Up, Windows.System.VirtualKeyModifiers.Shift, () => Nudge(0, -8));
        AddEditKey(VirtualKey.Down, Windows.System.VirtualKeyModifiers.Shift, () => Nudge(0, 8));
        AddEditKey(VirtualKey.Delete, Windows.System.VirtualKeyModifiers.None, DeleteSelection);
        AddEditKey(VirtualKey.Escape, Windows.System.VirtualKeyModifiers.None,
            () =>
            {
                // Escape unwinds the most recent transient mode first, so it never drops a selection a
                // user was still working with.
                if (!DisarmFormatPainter(true))
                {
                    // The selection is cleared only when neither the format painter nor an extract
                    // was active to cancel.
                    if (!CancelExtract())
                    {
                        ClearSelection();
                    }
                }
            });
        AddEditKey(VirtualKey.Z, Windows.System.VirtualKeyModifiers.Control, UndoEdit);
        AddEditKey(VirtualKey.Y, Windows.System.VirtualKeyModifiers.Control, RedoEdit);
        AddEditKey(VirtualKey.A, Windows.System.VirtualKeyModifiers.Control, SelectAll);
        AddEditKey(VirtualKey.C, Windows.System.VirtualKeyModifiers.Control, CopySelection);
        AddEditKey(VirtualKey.C, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift, CopyFormat);
        AddEditKey(VirtualKey.X, Windows.System.VirtualKeyModifiers.Control, CutSelection);
        AddEditKey(VirtualKey.V, Windows.System.VirtualKeyModifiers.Control, PasteClipboard);
        AddEditKey(VirtualKey.V, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift, PasteFormatToSelection);
        AddEditKey(CloseBracketKey, Windows.System.VirtualKeyModifiers.Control, () => RestackOneStep(true));
        AddEditKey(OpenBracketKey, Windows.System.VirtualKeyModifiers.Control, () => RestackOneStep(false));
        AddEditKey(VirtualKey.G, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift, UngroupSelection);
    }

    /// <summary>
    /// Wires the editor layer's pointer routing (press, move, release) once; <see cref="RebuildEditorLayer"/>
    /// only replaces the layer's children.
    /// </summary>
    private void RegisterEditorLayerHandlers()
    {
        // Calling this more than once would attach each handler again, so every pointer event
        // would run twice.
        var layer = (UIElement)Cabinet.EditorLayer;
        layer.PointerPressed += OnEditorLayerPressed;
        layer.PointerMoved += OnEditorLayerMoved;
        layer.PointerReleased += OnEditorLayerReleased;
        // Losing capture goes through the release handler, so an interrupted press still ends the
        // same way.
        layer.PointerCaptureLost += OnEditorLayerReleased;
    }

    /// <summary>
    /// Clears the layer, the adorner map, guides, grid lines and group outlines, and stops there
    /// when there is no model. Otherwise it draws the grid and adds one transparent rectangle per
    /// element on the focused board as its hit target. Grips, selection strokes and group outlines
    /// are then restored, because clearing the children removed them.
    /// </summary>
    private void RebuildEditorLayer()
    {
        var canvas = Cabinet.EditorLayer;
        canvas.Children.Clear();
        _adorners.Clear();
        ResetGuideLines();
        ResetGridLines();
        ResetGroupOutlines();

        if (_editModel is null)
        {
            return;
        }

        DrawGrid();

        // The accent brush is looked up once and reused for every selected stroke.
        _selectionStroke ??= ResourceBrush("AccentBrush");
        var chromeScale = EditorChromeScale;
        // Records the scale the stroke thicknesses below were built at.
        _appliedChromeScale = chromeScale;
        for (var index = 0; index < _editModel.Elements.Count; index++)
        {
            var element = _editModel.Elements[index];
            if (!InFocusedBoard(element))
            {
                // Tabs show one board at a time; hidden-board elements have no live hit area.
                continue;
            }

            // A transparent fill, rather than none, lets the whole rectangle take pointer presses;
            // negative sizes are clamped to zero.
            var adorner = new Rectangle
            {
                Width = Math.Max(0, element.Width),
                Height = Math.Max(0, element.Height),
                Fill = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Stroke = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                StrokeThickness = AdornerStrokeThickness * chromeScale,
                Tag = element.Id,
            };
            Canvas.SetLeft(adorner, element.X);
            Canvas.SetTop(adorner, element.Y);
            Canvas.SetZIndex(adorner, index); // preserve layer order for click priority
            // Each adorner carries its element's Id in Tag, which the pointer handlers read back
            // to find the element.
            adorner.PointerPressed += OnAdornerPressed;
            adorner.PointerMoved += OnAdornerMoved;
            adorner.PointerReleased += OnAdornerReleased;
            adorner.PointerCaptureLost += OnAdornerReleased;
            canvas.Children.Add(adorner);
            // The map from id to adorner is what ApplySelectionVisuals walks, so it holds only
            // elements on the focused board.
            _adorners[element.Id] = adorner;
        }

        AttachResizeHandles();
        ApplySelectionVisuals();
        DrawGroupOutlines();
    }

    private void RebuildElementList()
    {
        // Replacing ItemsSource and re-selecting rows raise SelectionChanged; the flag makes
        // OnElementListSelectionChanged ignore them, and the finally clears it even if building
        // the rows throws.
        _suppressElementListSync = true;
        try
        {
            var linked = IsLinkedCabinet();
            // One row per focused-board element in model order, with label, kind (plus board label
            // on a linked cabinet), lock state, and visible as the inverse of HideInViewMode.
            ElementList.ItemsSource = new ObservableCollection<ElementListEntry>(_editModel is null
                ? Array.Empty<ElementListEntry>()
                : _editModel.Elements
                    .Where(InFocusedBoard)
                    .Select(element => new ElementListEntry(
                        element.Id,
                        ElementDescription.Label(element),
                        linked ? ElementDescription.Kind(element) + " - " + BoardLabel(element.Board) : ElementDescription.Kind(element),
                        _editModel.IsLocked(element),
                        !element.HideInViewMode)));
            SyncElementListSelection();
        }
        finally
        {
            _suppressElementListSync = false;
        }
    }

    private void OnElementListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user-driven list changes get past this guard; changes made while rebuilding,
        // dragging rows or toggling a row's control are ignored.
        if (_suppressElementListSync || _elementListReordering || _elementListControlChanging)
        {
            return;
        }

        _selected.Clear();
        foreach (var entry in ElementList.SelectedItems.OfType<ElementListEntry>())
        {
            _selected.Add(entry.Id);
        }

        // The list's selected rows replace _selected wholesale, and syncList is false because the
        // list already shows this selection, unless group expansion adds members.
        OnSelectionChanged(syncList: false);
    }

    private void OnElementListDragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Rows cannot be dragged outside edit mode or while a row's lock or visibility toggle is
        // being applied.
        if (!_editMode || _editModel is null || _elementListControlChanging)
        {
            // Outside edit mode, or while a row's toggle is being applied, rows don't drag.
            e.Cancel = true;
            return;
        }

        _elementListReordering = true;
        _elementListReorderModel = _editModel;
        // The full model order, including elements on other boards, is snapshotted at drag start
        // so the drop can check nothing changed meanwhile.
        _elementListReorderBefore = _editModel.Elements.Select(element => element.Id).ToArray();

        // A text payload labels the drag as an in-list reorder.
        e.Data.SetText("dalvidex-element-order");
    }

    private void OnElementListDragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs e)
    {
        var model = _elementListReorderModel;
        var before = _elementListReorderBefore;
        // after lists only the rows shown, meaning the focused board's elements, in their dropped
        // order.
        var after = ElementList.ItemsSource is IEnumerable<ElementListEntry> shown
            ? shown.Select(entry => entry.Id).ToArray()
            : [];
        // The drag state is cleared before the checks so a failed or cancelled drop leaves nothing
        // behind.
        _elementListReordering = false;
        _elementListReorderModel = null;
        _elementListReorderBefore = null;
        // The new order is applied only if the same model is loaded and its order still matches
        // the snapshot, so an edit or a newly loaded layout during the drag is not overwritten;
        // the list is rebuilt only when ApplyElementOrder reports success.
        if (model is not null && before is not null && ReferenceEquals(model, _editModel)
            && _editModel?.Elements.Select(element => element.Id).SequenceEqual(before) == true
            && ApplyElementOrder(after, $"Reordered {Describe(e.Items.Count)}."))
        {
            RebuildElementList();
        }
    }

    private void OnElementListVisibilityClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id } || _editModel?.Find(id) is not { } element)
        {
            return;
        }

        // The flag is set around the toggle so rows cannot start a drag and list selection changes
        // raised by the update are ignored.
        _elementListControlChanging = true;
        try
        {
            SetElementHidden(id, !element.HideInViewMode);
        }
        finally
        {
            _elementListControlChanging = false;
        }
    }

    private void OnElementListLockClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id } || _editModel is not { } model
            || model.Find(id) is not { } element)
        {
            return;
        }

        _elementListControlChanging = true;
        try
        {
            SetElementLock(id, !model.IsLocked(element));
        }
        finally
        {
            _elementListControlChanging = false;
        }
    }

    /// <summary>
    /// Rebuilds the list's selected rows from _selected; selected ids with no row, such as elements
    /// on other boards, are simply not shown. Callers set _suppressElementListSync around it so the
    /// rows it picks do not feed back.
    /// </summary>
    private void SyncElementListSelection()
    {
        if (ElementList.ItemsSource is not IEnumerable<ElementListEntry> entries)
        {
            return;
        }

        ElementList.SelectedItems.Clear();
        foreach (var entry in entries)
        {
            if (_selected.Contains(entry.Id))
            {
                ElementList.SelectedItems.Add(entry);
            }
        }
    }

    private void SelectOnly(string id)
    {
        _selected.Clear();
        _selected.Add(id);
        OnSelectionChanged();
    }

    private void ToggleSelect(string id)
    {
        if (!_selected.Remove(id))
        {
            _selected.Add(id);
        }

        OnSelectionChanged();
    }

    private void ClearSelection()
    {
        // An empty selection returns early, so Escape with nothing selected triggers no refresh.
        if (_selected.Count == 0)
        {
            return;
        }

        _selected.Clear();
        OnSelectionChanged();
    }

    private void SelectAll()
    {
        if (_editModel is null)
        {
            return;
        }

        _selected.Clear();
        foreach (var element in _editModel.Elements)
        {
            // Locked elements and elements on other boards are left out, so Ctrl+A picks only what
            // can be edited in view.
            if (!_editModel.IsLocked(element) && InFocusedBoard(element))
            {
                _selected.Add(element.Id);
            }
        }

        OnSelectionChanged();
    }

    private void OnSelectionChanged(bool syncList = true)
    {
        // Group expansion may add ids the list does not yet show as selected, so the list is
        // synced even when the caller asked not to.
        if (ExpandSelectionToGroups(_selected))
        {
            syncList = true;
        }

        ApplySelectionVisuals();
        DrawGroupOutlines();
        UpdateResizeHandles();
        UpdatePropertyDock();
        UpdateEditMenuState();
        if (syncList)
        {
            _suppressElementListSync = true;
            try
            {
                SyncElementListSelection();
            }
            finally
            {
                _suppressElementListSync = false;
            }
        }
    }

    private void ApplySelectionVisuals()
    {
        _selectionStroke ??= ResourceBrush("AccentBrush");
        // Only adorners on the layer are restyled; selected ids without an adorner get no stroke.
        foreach (var (id, border) in _adorners)
        {
            border.Stroke = _selected.Contains(id) ? _selectionStroke : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }
    }

    /// <summary>
    /// A press is handled in this order: right button opens the context menu, non-left presses are
    /// ignored, an armed format painter paints, a locked element starts a marquee, and otherwise
    /// the selection is updated and a drag begins.
    /// </summary>
    private void OnAdornerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_editMode || _editModel is null
            || sender is not Rectangle adorner || adorner.Tag is not string id)
        {
            return;
        }

        var point = e.GetCurrentPoint(Cabinet.EditorLayer);
        if (point.Properties.IsRightButtonPressed)
        {
            // Right-click is a context menu, never a marquee start — selection widens to the
            // element under the cursor only when it was not already selected.
            if (_dragging || _marqueeActive)
            {
                return;
            }

            if (_editModel.Find(id) is not { } element)
            {
                return;
            }

            if (!_selected.Contains(id))
            {
                SelectOnly(id);
            }

            // The menu opens at the pointer, given relative to the pressed adorner.
            ShowElementContextMenu(adorner, element, e.GetCurrentPoint(adorner).Position);
            e.Handled = true;
            return;
        }

        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (_formatPainter.IsArmed)
        {
            PaintFormat(id);
            e.Handled = true;
            return;
        }

        if (_editModel.Find(id) is not { } pressed)
        {
            return;
        }

        // A locked element is part of the backdrop: a plain press marquee-selects around it
        // instead of selecting or dragging it.
        if (_editModel.IsLocked(pressed))
        {
            BeginMarquee(e);
            e.Handled = true;
            return;
        }

        // Shift toggles the element. A plain press on an already selected element keeps the whole
        // selection so it drags together, and a press on any other element selects only that one.
        if ((e.KeyModifiers & Windows.System.VirtualKeyModifiers.Shift) != 0)
        {
            ToggleSelect(id);
        }
        else if (!_selected.Contains(id))
        {
            SelectOnly(id);
        }

        if (!_selected.Contains(id))
        {
            // Shift+click removed it: no drag, and no capture beyond the click itself.
            e.Handled = true;
            return;
        }

        // _dragMoved starts false, so a press and release without movement is told apart from a
        // drag.
        _dragging = true;
        _dragMoved = false;
        _dragOrigin = point.Position;
        // The drag snapshot pairs each selected id with its record at press, dropping ids the
        // model no longer finds.
        _dragBefore = _selected
            .Select(selectedId => (selectedId, _editModel.Find(selectedId)))
            .Where(item => item.Item2 is not null)
            .Select(item => (item.Item1, item.Item2!))
            .ToList();

        ClearGuides();
        // Guides from an earlier drag are cleared, and the adorner captures the pointer so moves
        // and the release reach it even when the cursor leaves the element.
        adorner.CapturePointer(e.Pointer);
        e.Handled = true;
    }
}
