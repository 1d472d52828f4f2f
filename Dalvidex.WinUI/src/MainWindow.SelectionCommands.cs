/*
 * Builds three parts of the editor's window. The first is the action picker for a button, whose
 * indicator lamps are repainted from the host's snapshot only while its list is open. The second
 * is the board filter and per-element board row, shown only when the layout covers more than one
 * machine. The third is the selection commands: copy, cut, paste, duplicate, move to a machine,
 * and the element context menu. They share `_editModel`, `_selected`, `_editBoard`, `_clipboard`
 * and the suppress flags. Structural edits change the model first, record undo, then rebuild the
 * editor layer, the element list and the property dock, in that order.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalvidex.Core.Devices;
using Dalvidex.Editing;
using Dalvidex.Layout;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using WinRT.Interop;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The action list is one press entry per catalog switch, then a coin entry per acceptor
    /// channel 1 to 16 (and one for the button's own channel if it lies outside them). The coin
    /// entries keep the button's current input name and carry only a channel, so choosing a coin
    /// changes the channel and leaves the input as it was.
    /// </summary>
    void AddInputPickerRow(string input, int? coinChannel, Action<string, int?> commit)
    {
        var choices = new List<ButtonAction>();
        // Ordinal ordering keeps the list the same on every machine, whatever the culture.
        foreach (var key in CabinetInputCatalog.Definitions.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            choices.Add(new ButtonAction($"Press {key}", key, null));
        }
        for (int channel = 1; channel <= 16; channel++)
        {
            choices.Add(new ButtonAction($"Insert a coin on channel {channel}", input, channel));
        }
        if (coinChannel is < 1 or > 16)
        {
            choices.Add(new ButtonAction($"Insert a coin on channel {coinChannel}", input, coinChannel));
        }
        // With a coin channel, the current choice is that channel's coin entry, so channel 3
        // selects "Insert a coin on channel 3"; every channel has an entry, so `First` always
        // finds one. Without one, the press entry whose key matches the input ignoring case
        // is chosen. An input name the catalog lacks falls back to the first key in ordinal order.
        var current = coinChannel is { } channelNow
            ? choices.First(choice => choice.CoinChannel == channelNow)
            : choices.FirstOrDefault(choice => choice.CoinChannel == null && string.Equals(choice.Input, input, StringComparison.OrdinalIgnoreCase))
              ?? choices[0];

        // One indicator per switch, looked up by input name. A coin slot has no indicator of its
        // own.
        var entries = new List<(string Input, Ellipse Lamp, TextBlock Text, Border Option)>();
        var items = new List<ComboBoxItem>();
        foreach (var choice in choices)
        {
            // Coin rows still get an ellipse, but a transparent one, so their text lines up with
            // the switch rows while showing no lamp.
            var switchPress = choice.CoinChannel == null;
            var lamp = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = switchPress ? ResourceBrush("LampOffBrush") : new SolidColorBrush(Colors.Transparent),
                Stroke = switchPress ? ResourceBrush("CabinetBorderBrush") : new SolidColorBrush(Colors.Transparent),
                StrokeThickness = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var text = new TextBlock { Text = choice.Label, VerticalAlignment = VerticalAlignment.Center };
            // The lamp sits in the row rather than behind it: behind it, the option's background
            // would hide the very thing this is supposed to show.
            var option = new Border
            {
                Background = new SolidColorBrush(Colors.Transparent),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 2, 4, 2),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { lamp, text } },
            };
            var item = new ComboBoxItem
            {
                Content = option,
                Tag = choice,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            items.Add(item);
            // Only press rows are tracked, so refresh and reset never repaint a coin row.
            if (switchPress)
            {
                entries.Add((choice.Input, lamp, text, option));
            }
        }

        // The selection is set before the handler below is attached, so building the picker never
        // commits anything.
        var combo = new ComboBox
        {
            Header = "Action",
            ItemsSource = items,
            SelectedItem = items.First(item => Equals(item.Tag, current)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        ToolTipService.SetToolTip(
            combo,
            "What this button does: close one of the switches the ROM scans, or put a coin through the validator. A coin slot is a single edge with no hold, because a coin is an event rather than a switch a player leans on.");
        // `last` holds the choice most recently committed. Reselecting it, or a change made while
        // the property dock is suppressed, is ignored, so `commit` runs once per real change of
        // action.
        var last = current;
        combo.SelectionChanged += (_, _) =>
        {
            if (_suppressPropertyDock || combo.SelectedItem is not ComboBoxItem { Tag: ButtonAction choice } || choice == last)
            {
                return;
            }
            last = choice;
            commit(choice.Input, choice.CoinChannel);
        };

        // Closed, nothing can move, so the lamps are only worth a redraw while the list is on
        // screen. A repeating timer on the window's dispatcher queue polls only while a picker is
        // actually open.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = BindingPickerRefresh;
        timer.IsRepeating = true;
        timer.Tick += (_, _) => RefreshInputPicker(entries);
        // Painting at once on open means the lamps are right before the first tick arrives.
        combo.DropDownOpened += (_, _) =>
        {
            RefreshInputPicker(entries);
            timer.Start();
        };
        combo.DropDownClosed += (_, _) =>
        {
            timer.Stop();
            ResetInputPicker(entries);
        };
        // Unloaded stops the timer as well, so a picker taken out of the dock leaves no repeating
        // timer repainting lamps that are no longer shown.
        combo.Unloaded += (_, _) =>
        {
            timer.Stop();
            ResetInputPicker(entries);
        };
        PropertyHost.Children.Add(combo);
    }

    /// <summary>Repaint every switch's indicator once from the latest snapshot.</summary>
    void RefreshInputPicker(IReadOnlyList<(string Input, Ellipse Lamp, TextBlock Text, Border Option)> entries)
    {
        // With no snapshot the lamps keep whatever was last painted; the next tick tries again.
        if (!_host.TryGetSnapshot(out var snapshot) || snapshot is null)
        {
            return;
        }
        // The brushes are looked up once per pass, not once per row.
        var lampOn = ResourceBrush("LampOnBrush");
        var lampOff = ResourceBrush("LampOffBrush");
        var engaged = ResourceBrush("CabinetAccentSoftBrush");
        foreach (var (input, lamp, text, option) in entries)
        {
            // An input the snapshot does not mention reads as released.
            var down = snapshot.InputStates.TryGetValue(input, out var state) && state;
            lamp.Fill = down ? lampOn : lampOff;
            text.FontWeight = down ? FontWeights.SemiBold : FontWeights.Normal;
            option.Background = down ? engaged : new SolidColorBrush(Colors.Transparent);
        }
    }

    /// <summary>Every indicator back to off when the list closes or goes away.</summary>
    void ResetInputPicker(IReadOnlyList<(string Input, Ellipse Lamp, TextBlock Text, Border Option)> entries)
    {
        var lampOff = ResourceBrush("LampOffBrush");
        foreach (var (_, lamp, text, option) in entries)
        {
            lamp.Fill = lampOff;
            text.FontWeight = FontWeights.Normal;
            option.Background = new SolidColorBrush(Colors.Transparent);
        }
    }

    // --- Machines ---------------------------------------------------------------------

    /// <summary>The boards the layout covers, from the open model's ROMs and elements. Empty with
    /// nothing open.</summary>
    IReadOnlyList<int> LayoutBoards() => _editModel is { } model
        ? BoardRoster.Boards(model.Roms, model.Elements)
        : Array.Empty<int>();

    /// <summary>Does this cabinet hold more than one machine?</summary>
    bool IsLinkedCabinet() => LayoutBoards().Count > 1;

    /// <summary>The working board, with "the whole cabinet" meaning board 0.</summary>
    int WorkingBoard() => _editBoard ?? 0;

    /// <summary>Which machine an element belongs to, or the working board when there is no such
    /// element.</summary>
    int BoardOf(string id) => _editModel?.Find(id)?.Board ?? WorkingBoard();

    /// <summary>The name a board is known by, resolved against the model's own ROMs.</summary>
    string BoardLabel(int board) => _editModel is { } model
        ? BoardRoster.Label(model.Roms, board)
        : $"Board {board}";

    /// <summary>Is this element worth looking at with the other machine switched away? Everything
    /// when the whole cabinet is on screen; with one machine in focus, only what runs on it.</summary>
    bool InFocusedBoard(LayoutElement element) => _editBoard is not { } board || element.Board == board;

    /// <summary>The board filter combo, shown only on a cabinet with more than one machine.</summary>
    void RebuildBoardFilter()
    {
        // With one machine or none there is nothing to filter, so any focus is cleared and the
        // filter is hidden.
        var boards = LayoutBoards();
        if (boards.Count <= 1)
        {
            _editBoard = null;
            BoardFilterPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // A focused board that no longer appears in the layout falls back to the whole cabinet
        // rather than pointing at nothing.
        if (_editBoard is { } kept && !boards.Contains(kept))
        {
            _editBoard = null;
        }
        // Clearing and refilling the items raises selection changes; the flag keeps those from
        // reaching `FocusBoard`. The `finally` lowers it even if filling throws.
        _suppressBoardFilter = true;
        try
        {
            BoardFilterPanel.Visibility = Visibility.Visible;
            BoardFilter.Items.Clear();
            BoardFilter.Items.Add(new ComboBoxItem { Content = "Whole cabinet", Tag = null });
            foreach (var board in boards)
            {
                BoardFilter.Items.Add(new ComboBoxItem { Content = BoardLabel(board), Tag = board });
            }
            // Index 0 is "Whole cabinet", so each board sits one place later than in `boards`:
            // with boards 1 and 2 and board 2 focused, the index is 2.
            BoardFilter.SelectedIndex = _editBoard is { } focused ? boards.ToList().IndexOf(focused) + 1 : 0;
        }
        finally
        {
            _suppressBoardFilter = false;
        }
    }

    void OnBoardFilterChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressBoardFilter)
        {
            return;
        }
        // The "Whole cabinet" item carries a null tag, which becomes a null board and widens back
        // to the whole cabinet; the other items carry their board number.
        FocusBoard((BoardFilter.SelectedItem as ComboBoxItem)?.Tag as int?);
    }

    /// <summary>Narrow everything to one machine - or widen back to the cabinet. Selected elements
    /// that are not on the focused machine are dropped from the selection.</summary>
    void FocusBoard(int? board)
    {
        // Picking the board already in focus skips the whole rebuild.
        if (_editBoard == board)
        {
            return;
        }
        _editBoard = board;
        if (_editModel is { } model)
        {
            // Ids whose element has gone, or whose element is on another board, are dropped, so
            // nothing hidden from the focused view stays selected.
            _selected.RemoveAll(id => model.Find(id) is not { } element || !InFocusedBoard(element));
        }
        // The canvas and list are rebuilt before the dock, so the dock is built against the
        // narrowed selection.
        RebuildEditorLayer();
        RebuildElementList();
        OnSelectionChanged(syncList: true);
        SetStatus(board is { } focused
            ? $"Working on {BoardLabel(focused)}. The rest of the cabinet is still drawn, and nothing on it can be selected or dragged."
            : "Working on the whole cabinet again.");
    }

    /// <summary>Which machine a selected element's lamps, switches and reels are read from. Only
    /// offered on a cabinet that has more than one, because that is the only cabinet where choosing
    /// is choosing anything.</summary>
    void AddBoardRow(string id, LayoutElement element)
    {
        var boards = LayoutBoards();
        if (boards.Count <= 1)
        {
            return;
        }
        // The combo works in labels; `CommitBoard` maps the chosen label back to a board number.
        AddComboRow(
            "Board",
            boards.Select(BoardLabel).ToArray(),
            BoardLabel(element.Board),
            label => CommitBoard(id, boards, label));
        AddCaption(element is BackgroundElement or StaticImageElement or TextLabelElement
            ? "Which machine this belongs to. Artwork reads nothing from the machine, so this only decides which board it moves and hides with."
            : "Which machine's lamps, switches and reels this reads. Getting it wrong shows a station a neighbour's state, and nothing looks broken while it does.");
    }

    /// <summary>
    /// Finds the first board whose label matches exactly and moves the element there. A label that
    /// matches no board changes nothing, and if two boards share a label the earlier one wins.
    /// </summary>
    void CommitBoard(string id, IReadOnlyList<int> boards, string label)
    {
        foreach (var board in boards)
        {
            if (!string.Equals(BoardLabel(board), label, StringComparison.Ordinal))
            {
                continue;
            }
            Commit<LayoutElement>(id, element => element with { Board = board });
            // With the whole cabinet on screen no element can drop out of view, so the extra
            // rebuild is only needed while one board is focused.
            if (_editBoard is not null)
            {
                // The element may have left the focused board, so redraw at once.
                RebuildEditorLayer();
                RebuildElementList();
                OnSelectionChanged(syncList: true);
            }
            return;
        }
    }

    // --- Selection and elements -------------------------------------------------------

    void MoveSelectionToBoard(int board)
    {
        if (_editModel is null || _selected.Count == 0)
        {
            return;
        }
        // The records are read before the loop and each `with` makes a new element, so the records
        // keep the elements as they were before the move for the undo change.
        var records = SelectionRecords();
        foreach (var (_, element) in records)
        {
            _editModel.Replace(element with { Board = board });
        }
        // Every selected element is moved in one pass and recorded as one change.
        CommitElementChange(records);
        RebuildEditorLayer();
        RebuildElementList();
        OnSelectionChanged(syncList: true);
        SetStatus($"Moved {Describe(records.Count)} onto {BoardLabel(board)}.");
    }

    /// <summary>Fill a sub-menu with the cabinet's machines. False with only one machine or
    /// nothing selected.</summary>
    bool PopulateBoardMenu(MenuFlyoutSubItem parent)
    {
        // The sub-menu is cleared first, so reusing it never stacks a second copy of the boards.
        parent.Items.Clear();
        var boards = LayoutBoards();
        if (boards.Count <= 1 || _selected.Count == 0)
        {
            return false;
        }
        foreach (var board in boards)
        {
            var captured = board;
            var item = new MenuFlyoutItem { Text = BoardLabel(captured) };
            item.Click += (_, _) => MoveSelectionToBoard(captured);
            parent.Items.Add(item);
        }
        return true;
    }

    /// <summary>The selected elements, exactly as they are, into the internal clipboard.</summary>
    void CopySelection()
    {
        if (_editModel is null || _selected.Count == 0)
        {
            return;
        }
        // Copy replaces the clipboard rather than adding to it. Ids no longer in the model are
        // skipped, and the copies keep their ids until a paste mints new ones.
        _clipboard.Clear();
        foreach (var id in _selected)
        {
            if (_editModel.Find(id) is { } element)
            {
                _clipboard.Add(element);
            }
        }
        UpdateEditMenuState();
        SetStatus("Copied " + Describe(_clipboard.Count) + ".");
    }

    void CutSelection()
    {
        if (_selected.Count == 0)
        {
            return;
        }
        // Copy must come first: once the selection is deleted there is nothing left to copy.
        CopySelection();
        DeleteSelection();
    }

    /// <summary>Paste with a small offset, or a paste lands exactly underneath what it was copied
    /// from. Ids are minted afresh by <see cref="AddCopies"/>, and two pastes do not collide with
    /// each other either: the next one is built from the offset the last one was stored with.</summary>
    void PasteClipboard()
    {
        if (_editModel is null || _clipboard.Count == 0)
        {
            return;
        }
        const double pasteOffset = 16;
        for (var i = 0; i < _clipboard.Count; i++)
        {
            // The clipboard entries themselves are shifted, so repeated pastes step down and
            // right. An element copied at (100, 40) pastes at (116, 56), then (132, 72).
            _clipboard[i] = _clipboard[i] with { X = _clipboard[i].X + pasteOffset, Y = _clipboard[i].Y + pasteOffset };
        }
        AddCopies(_clipboard, "Pasted");
    }

    /// <summary>Duplicate the selection, offset a step so the copy is visible, and select the
    /// copies.</summary>
    void DuplicateSelection()
    {
        if (_editModel is null || _selected.Count == 0)
        {
            return;
        }
        const double dupeOffset = 16;
        var sources = new List<LayoutElement>();
        foreach (var id in _selected)
        {
            if (_editModel.Find(id) is { } element)
            {
                // Duplicates are offset from where the elements are now; the clipboard is left
                // untouched.
                sources.Add(element with { X = element.X + dupeOffset, Y = element.Y + dupeOffset });
            }
        }
        AddCopies(sources, "Duplicated");
    }

    /// <summary>
    /// Each copy gets a fresh id, goes on the end of the element list and becomes the new
    /// selection. The whole batch is one undo step, so a single undo removes every copy.
    /// </summary>
    void AddCopies(IReadOnlyList<LayoutElement> sources, string verb)
    {
        if (_editModel is null || sources.Count == 0)
        {
            return;
        }
        var inserts = new List<(int Index, LayoutElement Element)>();
        _selected.Clear();
        foreach (var source in sources)
        {
            var copy = source with { Id = ElementId.New() };
            // The index is taken before `Add`, so it is the position the copy lands in: with 5
            // elements, two copies go to indices 5 and 6.
            inserts.Add((_editModel.Elements.Count, copy));
            _editModel.Add(copy);
            _selected.Add(copy.Id);
        }
        // Pinned copies are re-anchored at their own box (the undo step keeps the re-anchored copy),
        // or the next render would carry them back onto the source's photo pixels.
        ReanchorAfterGesture(inserts.Select(item => item.Element.Id));
        inserts = inserts.Select(item => (item.Index, _editModel.Find(item.Element.Id) ?? item.Element)).ToList();
        _undo.Push(new ElementAddRemoveAction(_editModel, inserts, added: true));
        AfterStructuralEdit(verb + " " + Describe(inserts.Count) + ".");
    }

    void ShowElementContextMenu(FrameworkElement target, LayoutElement pressedElement, Windows.Foundation.Point position)
    {
        if (_editModel is not { } model)
        {
            return;
        }
        var pressedId = pressedElement.Id;
        var pressedLocked = model.IsLocked(pressedElement);
        var ids = _selected.Where(id => model.Find(id) is not null).ToArray();
        // Right-clicking a locked element disables every selection command, whatever else is
        // selected.
        var hasSelection = !pressedLocked && ids.Length > 0;

        var menu = new MenuFlyout();
        menu.Items.Add(SelectionContextItem("Cut", hasSelection, model, ids, CutSelection));
        menu.Items.Add(SelectionContextItem("Copy", hasSelection, model, ids, CopySelection));
        // Copy Format is the one selection command that stays available on a locked element.
        menu.Items.Add(SelectionContextItem("Copy Format", ids.Length > 0, model, ids, CopyFormat));
        // Paste needs a selection as well as something on the clipboard.
        menu.Items.Add(SelectionContextItem("Paste", hasSelection && _clipboard.Count > 0, model, ids, PasteClipboard));
        menu.Items.Add(SelectionContextItem("Duplicate", hasSelection, model, ids, DuplicateSelection));
        menu.Items.Add(SelectionContextItem("Delete", hasSelection, model, ids, DeleteSelection));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(SelectionContextItem("Bring to Front", hasSelection, model, ids, () => Restack(toFront: true)));
        menu.Items.Add(SelectionContextItem("Bring Forward", hasSelection, model, ids, () => RestackOneStep(true)));
        menu.Items.Add(SelectionContextItem("Send Backward", hasSelection, model, ids, () => RestackOneStep(false)));
        menu.Items.Add(SelectionContextItem("Send to Back", hasSelection, model, ids, () => Restack(toFront: false)));
        menu.Items.Add(new MenuFlyoutSeparator());
        // A locked element offers only Unlock. Pinning is shown but disabled until it is unlocked.
        if (pressedLocked)
        {
            menu.Items.Add(ElementContextItem("Unlock", enabled: true, model, pressedId, () =>
            {
                SetElementLock(pressedId, false);
                SelectOnly(pressedId);
                SetStatus($"{ElementDescription.Kind(pressedElement)} unlocked and selected. Lock it again from this menu when you have finished.");
            }));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(ElementContextItem(pressedElement.PhotoAnchor is null ? "Pin to Photo" : "Unpin from Photo", enabled: false, model, pressedId, () => { }));
        }
        else
        {
            var selected = ids.Select(model.Find).OfType<LayoutElement>().ToArray();
            // The lock item toggles: it reads Unlock only when every selected element is already
            // locked.
            var allLocked = selected.Length > 0 && selected.All(model.IsLocked);
            menu.Items.Add(SelectionContextItem(allLocked ? "Unlock" : "Lock", hasSelection, model, ids, () => SetSelectionLock(!allLocked)));
            menu.Items.Add(new MenuFlyoutSeparator());
            // The cabinet artwork is never pinned to the photo.
            var anchorable = selected.Where(element => element is not BackgroundElement).ToArray();
            var allPinned = anchorable.Length > 0 && anchorable.All(static element => element.PhotoAnchor is not null);
            // Unpinning is always possible when everything is pinned. Pinning needs at least one
            // element whose board can be anchored to the photo.
            var canAnchor = allPinned || anchorable.Any(element => CanAnchorToPhoto(element.Board));
            menu.Items.Add(SelectionContextItem(
                allPinned ? "Unpin from Photo" : "Pin to Photo",
                canAnchor,
                model, ids,
                () => SetSelectionPhotoAnchor(!allPinned)));
            var boardMenu = new MenuFlyoutSubItem { Text = "Move to Machine" };
            // The separator and the machine sub-menu appear only when there is a selection and the
            // cabinet has more than one machine.
            if (hasSelection && PopulateBoardMenu(boardMenu))
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(boardMenu);
            }
        }
        menu.ShowAt(target, new FlyoutShowOptions { Position = position });
    }
}
