/*
 * Builds the insert toolbox and places new elements on the layout board. A toolbox tap or an
 * Insert menu item drops a new element at the view centre. Dragging a tile sets
 * _draggingInsertKind, which the editor layer's DragOver and Drop handlers read. Both paths go
 * through TryCreateInsert, which builds the element without touching the model, and then through
 * InsertAt, which positions it, adds it to the model, records undo and selects it.
 * UpdateEditMenuState recomputes menu enablement from _editMode, _selected, _undo and the
 * clipboard, and ends by updating the insert tiles. SetEditMode shows or hides all editor chrome,
 * and when edit mode is turned off with unsaved edits it starts a save prompt that can turn edit
 * mode back on.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Rendering;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace Dalvidex.WinUI;

// Insert-tool wiring, placement, styling, input handling, the top-level edit menu and the editor setup live here.
public sealed partial class MainWindow
{
    // Fills the toolbox in InsertTools order and wires each tile up for both insertion paths. Called once from MainWindow().
    void InitialiseInsertTools()
    {
        // Tiles appear in InsertTools order. _insertToolHosts is keyed by kind, so a kind listed
        // twice would keep only its last host in the map while both tiles stay in the toolbox.
        foreach (var (kind, title, glyph) in InsertTools)
        {
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 2 };
            content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            });
            // The button only draws the tile; its hit testing is off, so taps and drags land on the host that carries the kind.
            var tile = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Margin = new Thickness(2),
                Padding = new Thickness(4, 2, 4, 2),
            };
            // A fully transparent brush, unlike a null background, makes the whole cell
            // hit-testable, so taps and drags register anywhere on the tile and not only on its
            // icon or text.
            var host = new Grid
            {
                Tag = kind,
                CanDrag = true,
                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            host.Children.Add(tile);
            host.Tapped += OnInsertToolTapped;
            host.DragStarting += OnInsertToolDragStarting;
            host.DropCompleted += OnInsertToolDropCompleted;
            AutomationProperties.SetName(host, "Insert " + title);
            ToolTipService.SetToolTip(host,
                "Insert " + title.ToLowerInvariant() + ". Click to add at the view centre or drag onto the cabinet to place it.");
            // UpdateInsertState later walks this map to dim and disable tiles, so every tile must
            // be registered here.
            _insertToolHosts[kind] = host;
            InsertToolboxItems.Items.Add(host);
        }
        // The layer always allows drops; OnInsertCanvasDragOver decides per drag whether a copy is
        // offered.
        Cabinet.EditorLayer.AllowDrop = true;
        Cabinet.EditorLayer.DragOver += OnInsertCanvasDragOver;
        Cabinet.EditorLayer.Drop += OnInsertCanvasDrop;
    }

    void OnMenuInsertElement(object sender, RoutedEventArgs e)
    {
        // A menu item's Tag may hold the kind itself or its name as a string; TryGetInsertKind
        // accepts either.
        if (TryGetInsertKind(sender, out var kind)) InsertAtViewportCentre(kind);
    }

    // A tap on a toolbox tile inserts at the view centre.
    void OnInsertToolTapped(object sender, TappedRoutedEventArgs e)
    {
        if (TryGetInsertKind(sender, out var kind))
        {
            InsertAtViewportCentre(kind);
            // Handled is set only when a kind was read, so a tap on an unreadable tile carries on
            // routing.
            e.Handled = true;
        }
    }

    // Inserts at the middle of whatever the Cabinet view currently shows.
    // Repeat inserts offset their position by a small step so each lands distinct rather than piling exactly on the last.
    void InsertAtViewportCentre(InsertElementKind kind)
    {
        // The repeat counter below advances only after a successful create, so a cancelled picker
        // or a refused background does not push later inserts further out.
        if (!TryCreateInsert(kind, out var element)) return;

        var centre = ViewportCentre();
        // Three clicks on the same kind give repeats 0, 1 and 2, so offsets of 0, 16 and 32 pixels
        // on both axes. Clicking any other kind resets the count to 0.
        if (_lastCentredInsertKind == kind) _centredInsertRepeat++;
        else { _lastCentredInsertKind = kind; _centredInsertRepeat = 0; }
        var offset = _centredInsertRepeat * 16d;
        // A background keeps its own position, so it takes no offset.
        if (kind == InsertElementKind.Background) offset = 0;
        // The element is centred on the view point. Grid snapping is off here so the stepped
        // offset survives, but InsertAt still clamps. On an 800-wide canvas, a 200-wide element
        // centred at 750 gives x = 650, which clamps to 600, so repeats near an edge can land on
        // the same spot.
        InsertAt(element,
            centre.X - element.Width / 2 + offset,
            centre.Y - element.Height / 2 + offset,
            snapToGrid: false);
    }

    // The middle of what the editor is currently showing, in Cabinet.EditorLayer coordinates, so it is the point on the
    // board that the view is looking at.
    Point ViewportCentre()
    {
        // Before layout has sized the control there is no meaningful view, so the board centre is
        // used instead, or (0,0) when no model is loaded.
        if (Cabinet.ActualWidth <= 0 || Cabinet.ActualHeight <= 0)
            return new Point((_editModel?.CanvasWidth ?? 0) / 2, (_editModel?.CanvasHeight ?? 0) / 2);
        try
        {
            // The centre of Cabinet's own box is carried through whatever transform lies between
            // Cabinet and the editor layer, so zoom and scroll are taken into account.
            return Cabinet.TransformToVisual(Cabinet.EditorLayer).TransformPoint(new Point(Cabinet.ActualWidth / 2, Cabinet.ActualHeight / 2));
        }
        catch (ArgumentException)
        {
            // Without a transform the whole-board centre is the only place there is to put it.
            return new Point((_editModel?.CanvasWidth ?? 0) / 2, (_editModel?.CanvasHeight ?? 0) / 2);
        }
    }

    // Validates the pick and builds the element without touching the model, so the one rule for where a new element goes
    // (InsertAt) serves both the click and the drop. False means "nothing happened": not editing, the picker was cancelled,
    // or the board already has the one thing (a background) that there can only be one of.
    bool TryCreateInsert(InsertElementKind kind, out LayoutElement element)
    {
        // The placeholder satisfies the out parameter on the false paths; callers read element
        // only after a true return.
        element = null!;
        if (!_editMode || _editModel == null) return false;
        string? source = null;
        // Because && short-circuits, the picker opens only for an image and a glass overlay, the two
        // kinds the factory gives the picked artwork to. A cancel stops
        // the insert before any element exists.
        if (kind is InsertElementKind.StaticImage or InsertElementKind.GlassOverlay && !TryPickArtwork(out source)) return false;

        // Against the board the new element is going to, not the whole cabinet: a multi-machine cabinet can have one
        // background per machine, and "already has a background" must mean that board's, not any of them.
        var board = WorkingBoard();
        // The factory sees the canvas size, the current elements and the target board. A null
        // result is reported as the board already having a background.
        var element0 = ElementFactory.Create(kind, _editModel.CanvasWidth, _editModel.CanvasHeight, _editModel.Elements, source,
            board);
        if (element0 == null)
        {
            // The wording depends on whether the cabinet is linked: the multi-machine message
            // names the board, and the single-board message does not.
            SetStatus(IsLinkedCabinet()
                ? $"{BoardLabel(board)} already has a background. Each machine of the cabinet takes one, and the others are on their own boards."
                : "This layout already has a background.");
            return false;
        }
        // A background is fitted to its board's rectangle.
        element = element0 is BackgroundElement bg ? FitBackdropToBoard(bg, board) : element0;
        return true;
    }

    // The board whose background decides whether a background can still be inserted: the edit board filter's machine, or
    // board 0 when the filter is off.
    int InsertBoard() => _editBoard ?? 0;

    // A backdrop drawn at the board's own rectangle, when the cabinet is linked and the board can be found in the model;
    // otherwise it keeps the factory size.
    LayoutElement FitBackdropToBoard(BackgroundElement backdrop, int board)
    {
        // On an unlinked cabinet the background keeps the size the factory gave it.
        if (_editModel == null || !IsLinkedCabinet()) return backdrop;
        // The board rectangles are computed from a fresh manifest of the model. A missing board,
        // or one with zero or negative width or height, falls back to the factory size.
        if (!StationFocus.BoardBoxes(_editModel.ToManifest()).TryGetValue(board, out var box) || box.Width <= 0 || box.Height <= 0)
            return backdrop;
        // The with-expression returns a copy carrying the board's rectangle; the element passed in
        // is left as it was.
        return backdrop with { X = box.X, Y = box.Y, Width = box.Width, Height = box.Height };
    }

    // Places an already-created element, records the edit for undo/redo and selects it, so the user can immediately drag
    // it or arrow-key it into place. A background keeps its own position and goes to the bottom of the Z-order; anything
    // else is snapped when asked, clamped onto the canvas and added on top.
    void InsertAt(LayoutElement element, double x, double y, bool snapToGrid)
    {
        if (_editModel == null) return;
        // A background skips both snapping and clamping and keeps the position set by the factory
        // or by FitBackdropToBoard.
        if (element is not BackgroundElement)
        {
            if (snapToGrid)
            {
                var snapped = GridSnapPosition(new ElementBounds(x, y, element.Width, element.Height));
                x = snapped.X;
                y = snapped.Y;
            }
            // Clamping keeps the element fully on the canvas where it fits. With a 1000-wide
            // canvas, a 120-wide element at x = 950 clamps to 880. An element wider than the
            // canvas gets Math.Max(0, negative) = 0 as its upper bound, so it is pinned to x = 0.
            element = element with
            {
                X = Math.Clamp(x, 0, Math.Max(0, _editModel.CanvasWidth - element.Width)),
                Y = Math.Clamp(y, 0, Math.Max(0, _editModel.CanvasHeight - element.Height)),
            };
        }
        // The same index goes to the model and into the undo record, so both describe the same
        // slot.
        var insertIndex = element is BackgroundElement ? 0 : _editModel.Elements.Count;
        _editModel.Insert(insertIndex, element);
        // The selection is replaced, not extended, so only the new element is selected afterwards.
        _selected.Clear();
        _selected.Add(element.Id);
        _undo.Push(new ElementAddRemoveAction(_editModel, [(insertIndex, element)], added: true));
        AfterStructuralEdit($"Inserted {ElementDescription.Kind(element).ToLowerInvariant()}.");
    }

    // Picks the element up off the toolbox tile, remembering the kind for the drop.
    void OnInsertToolDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        // Cancelling here means no drag starts at all when edit mode is off or the Tag cannot be
        // read.
        if (!_editMode || !TryGetInsertKind(sender, out var kind))
        {
            args.Cancel = true;
            return;
        }
        // Remembered rather than read from args.Data at drop: the drop only carries the text, and the pending kind is not there.
        _draggingInsertKind = kind;
        args.Data.SetText("dalvidex-insert-tool");
        // Copy is the only operation that OnInsertCanvasDragOver ever accepts, so the two must
        // agree or the drop is refused.
        args.AllowedOperations = DataPackageOperation.Copy;
    }

    /// <summary>
    /// The kind is cleared whether the drop landed or was abandoned, so a later unrelated drag over
    /// the layer is refused.
    /// </summary>
    void OnInsertToolDropCompleted(UIElement sender, DropCompletedEventArgs args) => _draggingInsertKind = null;

    // Accepts only while a tool is actually carried in edit mode.
    void OnInsertCanvasDragOver(object sender, DragEventArgs e) =>
        e.AcceptedOperation = _editMode && _draggingInsertKind != null ? DataPackageOperation.Copy : DataPackageOperation.None;

    void OnInsertCanvasDrop(object sender, DragEventArgs e)
    {
        // The kind is taken and cleared before any check, so it is used up even when edit mode is
        // off or the insert fails.
        var kind = _draggingInsertKind;
        _draggingInsertKind = null;
        if (!_editMode || kind == null) return;

        // The drop point becomes the element's top-left corner, not its centre as with a click. It
        // is then grid-snapped and clamped in InsertAt.
        var position = e.GetPosition(Cabinet.EditorLayer);
        if (TryCreateInsert(kind.Value, out var element))
        {
            // A drop is a deliberate placement, so resetting the click-repeat counter keeps the next centred insert at its base spot.
            _lastCentredInsertKind = null;
            _centredInsertRepeat = 0;
            InsertAt(element, position.X, position.Y, snapToGrid: true);
        }
        // The drop is marked handled even when TryCreateInsert refused it, for example after a
        // cancelled picker.
        e.Handled = true;
    }

    // A board already carrying a background has no room for a second one, so its menu item and its tool tile go inert here
    // rather than arriving at the answer as an error.
    void UpdateInsertState()
    {
        var editing = _editMode && _editModel != null;
        var board = InsertBoard();
        // Only a background on the insert board counts. On a linked cabinet with a background on
        // board 1, a filter set to board 0 still leaves Background enabled.
        var hasBackground = editing && _editModel!.Elements.Any(element => element is BackgroundElement && element.Board == board);
        MenuInsertBackground.IsEnabled = editing && !hasBackground;
        foreach (var (kind, host) in _insertToolHosts)
        {
            // Kinds other than Background depend only on whether editing is possible.
            var available = editing && (kind != InsertElementKind.Background || !hasBackground);
            // Hit testing and CanDrag are both turned off, so neither a tap nor a drag can start
            // from an inert tile; the lower opacity shows that state.
            host.IsHitTestVisible = available;
            host.CanDrag = available;
            host.Opacity = available ? 1 : 0.4;
        }
    }

    // Reads the kind from the sender's Tag, either the kind itself or its name.
    static bool TryGetInsertKind(object sender, out InsertElementKind kind)
    {
        // An enum Tag is checked first, then a string. Enum.TryParse is case-sensitive here and
        // also accepts numeric strings.
        if (sender is FrameworkElement { Tag: InsertElementKind typed })
        {
            kind = typed;
            return true;
        }
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out kind)) return true;
        kind = default;
        return false;
    }

    // One shortcut row: a read-only display of the current binding, a Capture button that takes focus so it receives key
    // events - WinUI routes those to the focused control, not the window - and a Clear button.
    void AddKeyCaptureRow(string id, KeyChord? current, Action<KeyChord?> commit)
    {
        var display = new TextBlock { Text = KeyChordRules.Describe(current), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var capture = new Button { Content = "Capture...", IsTabStop = true };
        var clear = new Button { Content = "Clear" };
        // The scope takes the capture: Click focuses the button so the following key presses reach
        // its KeyDown handler, which refuses the editor's own shortcuts and chords another button
        // already carries; Esc or losing focus ends the capture without committing anything.
        var scope = new ChordCaptureScope { owner = this, capture = capture, id = id, commit = commit, display = display };
        capture.Click += scope.OnCaptureClick;
        capture.KeyDown += scope.OnCaptureKeyDown;
        capture.LostFocus += scope.OnCaptureLostFocus;
        clear.Click += scope.OnClearClick;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(new TextBlock { Text = "Shortcut:", VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(display);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(capture);
        buttons.Children.Add(clear);
        // Each call appends two children to PropertyHost: the label-and-display row, then the
        // button row.
        PropertyHost.Children.Add(row);
        PropertyHost.Children.Add(buttons);
    }

    /// <summary>
    /// Each modifier is one bit: Ctrl 1, Alt 2, Shift 4, either Windows key 8. For example,
    /// Ctrl+Shift held gives 5.
    /// </summary>
    internal static int HeldModifiers()
    {
        int mods = 0;
        if (IsHeld(VirtualKey.Control)) mods |= 1;
        if (IsHeld(VirtualKey.Menu)) mods |= 2;
        if (IsHeld(VirtualKey.Shift)) mods |= 4;
        if (IsHeld(VirtualKey.LeftWindows) || IsHeld(VirtualKey.RightWindows)) mods |= 8;
        return mods;
    }
    /// <summary>
    /// Checking the Down flag ignores the Locked toggle bit, so a toggled key that is not
    /// physically pressed does not count as held.
    /// </summary>
    static bool IsHeld(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    void OnMenuEditUndo(object sender, RoutedEventArgs e) => UndoEdit();
    void OnMenuEditRedo(object sender, RoutedEventArgs e) => RedoEdit();
    void OnMenuEditCut(object sender, RoutedEventArgs e) => CutSelection();
    void OnMenuEditCopy(object sender, RoutedEventArgs e) => CopySelection();
    void OnMenuEditPaste(object sender, RoutedEventArgs e) => PasteClipboard();
    void OnMenuEditDuplicate(object sender, RoutedEventArgs e) => DuplicateSelection();
    void OnMenuEditDelete(object sender, RoutedEventArgs e) => DeleteSelection();
    void OnMenuEditSelectAll(object sender, RoutedEventArgs e) => SelectAll();
    void OnMenuEditLockSelection(object sender, RoutedEventArgs e) => SetSelectionLock(MenuLockSelection.IsChecked);

    // Enables each edit-menu item to match the current state.
    void UpdateEditMenuState()
    {
        // Every item is gated on _editMode, so leaving edit mode disables the whole menu.
        var anySelection = _editMode && _selected.Count > 0;
        MenuUndo.IsEnabled = _editMode && _undo.CanUndo;
        MenuRedo.IsEnabled = _editMode && _undo.CanRedo;
        MenuCut.IsEnabled = anySelection;
        MenuCopy.IsEnabled = anySelection;
        MenuCopyFormat.IsEnabled = _editMode && (_formatPainter.IsArmed || PrimarySelection != null);
        MenuPaste.IsEnabled = _editMode && _clipboard.Count > 0;
        MenuPasteFormat.IsEnabled = _editMode && _formatPainter.IsArmed && _selected.Count > 0;
        MenuDuplicate.IsEnabled = anySelection;
        MenuDelete.IsEnabled = anySelection;
        MenuSelectAll.IsEnabled = _editMode;
        MenuReelSymbols.IsEnabled = _editMode && _editModel != null;
        MenuLockSelection.IsEnabled = anySelection;
        // The lock item is checked and labelled for the current selection.
        var selectedElements = _selected.Select(id => _editModel?.Find(id)).OfType<LayoutElement>().ToArray();
        // The length check stops All from reporting true on an empty set. A mixed selection, such
        // as one locked and one unlocked element, shows "Lock selection".
        var selectionLocked = _editModel is { } model && selectedElements.Length > 0 && selectedElements.All(model.IsLocked);
        MenuLockSelection.IsChecked = selectionLocked;
        MenuLockSelection.Text = selectionLocked ? "Unlock selection" : "Lock selection";
        // Revert needs both unsaved changes and a file path to reload from.
        MenuFileRevert.IsEnabled = _editMode && _dirty && _layoutPath != null;
        MenuBringToFront.IsEnabled = anySelection;
        MenuBringForward.IsEnabled = anySelection;
        MenuSendBackward.IsEnabled = anySelection;
        MenuSendToBack.IsEnabled = anySelection;
        // Align needs at least two elements and Distribute at least three, since spacing is only
        // defined between three or more.
        MenuAlign.IsEnabled = _editMode && _selected.Count >= 2;
        MenuDistribute.IsEnabled = _editMode && _selected.Count >= 3;
        MenuGroup.IsEnabled = _editMode && _selected.Count >= 2;
        // Only the first selected id's group is checked. anySelection guards the index, because &&
        // short-circuits when nothing is selected.
        MenuUngroup.IsEnabled = anySelection && GroupOf(_selected[0]) != null;
        // The insert tools follow the same state.
        UpdateInsertState();
    }

    // Called once from MainWindow's constructor: registers the app keys and edit accelerators, the editor surface's
    // handlers and the insert tools, then brings the chrome up to date.
    void InitialiseEditor()
    {
        AddAppKey(VirtualKey.F2, VirtualKeyModifiers.None, () => SetEditMode(!_editMode), availableInKiosk: false);
        AddAppKey(VirtualKey.S, VirtualKeyModifiers.Control, SaveLayout, availableInKiosk: false);
        // The save-as task is discarded, so the key handler returns before the dialog finishes.
        AddAppKey(VirtualKey.S, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => _ = SaveLayoutAsAsync(), availableInKiosk: false);
        AddAppKey(VirtualKey.N, VirtualKeyModifiers.Control, NewLayout, availableInKiosk: false);
        RegisterEditAccelerators();
        RegisterEditorLayerHandlers();
        // The insert tools are created before UpdateEditMenuState, whose UpdateInsertState walks
        // _insertToolHosts; called earlier, it would find no tiles to set.
        InitialiseInsertTools();
        CreateResizeHandles();
        InitialiseToolbarOverflow();
        UpdateEditMenuState();
        UpdatePropertyDock();
        UpdateTitle();
    }

    // An accelerator fires even while a text box has keyboard focus, so each action checks for that itself and lets the
    // keystroke through untouched when one does, or when edit mode is off.
    void AddEditKey(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accel = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accel.Invoked += (_, args) =>
        {
            // Leaving Handled false lets the keystroke reach the focused text control, or pass on
            // untouched when edit mode is off.
            if (!_editMode || IsTextInputFocused()) { args.Handled = false; return; }
            args.Handled = true;
            action();
        };
        RootGrid.KeyboardAccelerators.Add(accel);
    }

    bool IsTextInputFocused()
    {
        return Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(RootGrid.XamlRoot) is
            TextBox or RichEditBox or AutoSuggestBox or NumberBox;
    }

    /// <summary>
    /// IsChecked is a nullable bool; comparing with true treats the indeterminate null state as
    /// off.
    /// </summary>
    void OnEditModeToggled(object sender, RoutedEventArgs e) => SetEditMode(EditModeToggle.IsChecked == true);

    void OnMenuViewEditMode(object sender, RoutedEventArgs e) => SetEditMode(MenuEditMode.IsChecked);

    void SetEditMode(bool on)
    {
        // The click has already flipped both toggles, so a refusal resets them to keep them
        // matched with the actual mode.
        if (on && _editModel == null)
        {
            SetStatus("There is no layout open to edit.");
            EditModeToggle.IsChecked = false;
            MenuEditMode.IsChecked = false;
            return;
        }
        // Without window chrome there would be no way back out of edit mode, so it is refused rather than merely hidden.
        if (on && IsChromeless)
        {
            SetStatus("The layout cannot be edited while the cabinet has no window chrome.");
            EditModeToggle.IsChecked = false;
            MenuEditMode.IsChecked = false;
            return;
        }
        // Anything a modifier has armed dies with the mode it was armed in, rather than being found somewhere else later.
        if (!on)
        {
            // These clean-ups run only when leaving edit mode; turning it on keeps nothing from
            // before.
            FinishNudgeBurst();
            DisarmFormatPainter(announce: false);
            StopLampIdentify();
        }
        // The flag is set before the chrome rebuilds below, because UpdateEditMenuState and others
        // read _editMode.
        _editMode = on;
        EditModeToggle.IsChecked = on;
        MenuEditMode.IsChecked = on;
        var visibility = on ? Visibility.Visible : Visibility.Collapsed;
        LeftDockPanel.Visibility = visibility;
        RightDockPanel.Visibility = visibility;
        SaveLayoutButton.Visibility = visibility;
        SnapToGuidesToggle.Visibility = visibility;
        SnapToGridToggle.Visibility = visibility;
        ExtractSpriteButton.Visibility = visibility;
        ZoomDropDown.Visibility = visibility;
        MenuEditBar.Visibility = visibility;
        MenuInsertBar.Visibility = visibility;
        MenuArrangeBar.Visibility = visibility;
        MenuFileSave.IsEnabled = on;
        MenuFileSaveAs.IsEnabled = on;
        MenuFileImportSkin.IsEnabled = on;
        RebuildCabinetStyleChrome();
        ApplyEditorDockSplitterVisibility(visibility);
        ApplyBodyLayout();
        ApplyStatsPanelVisibility();
        Cabinet.EditMode = on;
        Cabinet.EditorLayer.Visibility = visibility;
        if (on)
        {
            // Anything the game is holding down goes back up before the machine is no longer being played.
            ReleaseHeldInputs();
            // Edit mode always starts with an empty selection.
            ClearSelection();
        }
        RenderWorkingLayout();
        RebuildBoardFilter();
        RebuildElementList();
        // Menu state is recomputed after the render and the board, filter and list rebuilds.
        UpdateEditMenuState();
        UpdateModeIndicator();
        StartOrStopAutosave();
        // Leaving edit mode with unsaved changes offers to save them; if the prompt does not settle the edit, edit mode
        // comes back on.
        if (!on && _dirty) _ = SettleOnLeavingEditModeAsync();
    }

    async System.Threading.Tasks.Task SettleOnLeavingEditModeAsync()
    {
        // A false result calls SetEditMode(true) again, which releases held inputs, clears the
        // selection and rebuilds the editor chrome.
        if (!await PromptToSaveAsync("Save the layout?",
            "The cabinet's face has been changed since it was last saved. Save it now?\n\n" +
            "This is the layout - where the lamps, buttons and reel windows sit - not the machine's credit, meters or memory, " +
            "which are unaffected either way.")) SetEditMode(true);
    }
}
