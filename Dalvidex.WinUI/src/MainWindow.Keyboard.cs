/*
 * Turns keyboard presses and releases into machine inputs and coins on the right station board.
 * Each held key is kept in _heldKeys with the board and time it went down, so its release, or a
 * focus loss, lets go on that same board. Presses go through PressKey, which gives layout key
 * bindings first say and then tries the built-in coin keys and key map. Releases go through
 * ReleaseKey, which pads short presses up to MinPressHoldMs. The rest handles key rebinding with
 * undo, launch and kiosk modes, lamp-matrix queries by board, layout adoption with its artwork
 * cache, and reading single-machine sources for linked cabinets.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Programs;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Controls;
using Dalvidex.WinUI.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Windows.UI.Core;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;

namespace Dalvidex.WinUI;

/// <summary>
/// Root-level keyboard handling, launch modes, lamp helpers and layout loading.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// FinishNudgeBurst runs for every release, even one that ReleaseKey does not claim. OR-ing
    /// with e.Handled keeps a claim made elsewhere, since a false from ReleaseKey only means the
    /// key was not the machine's.
    /// </summary>
    private void OnRootKeyUp(object sender, KeyRoutedEventArgs e)
    {
        FinishNudgeBurst(e.Key);
        e.Handled = ReleaseKey(e.Key) || e.Handled;
    }

    /// <summary>
    /// Presses the machine input a key maps to, or closes an open machine gallery on Escape.
    /// False when the key is not ours to claim, so the layout surface keeps it (arrows, Delete
    /// and every Ctrl/Alt chord).
    /// </summary>
    private bool PressKey(VirtualKey key)
    {
        // The gallery test comes before the open-machine test, so Escape closes the gallery even
        // when no machine is running.
        if (MachineGalleryOverlay.Visibility == Visibility.Visible)
        {
            // While the gallery is open, Escape closes it and no key reaches a machine.
            if (key == VirtualKey.Escape) { HideMachineGallery(); return true; }
            return false;
        }

        if (!_machineOpen)
        {
            return false;
        }

        if (_editMode)
        {
            // The editor keeps the keyboard for itself: arrows nudge, Delete removes.
            return false;
        }

        // Tab switching is tried before the ownership test below, because Tab is neither a coin
        // key nor in the built-in map and would otherwise be returned unclaimed.
        if (TryCycleStation(key))
        {
            return true;
        }

        // Keys that no branch below could use are let go before the modifier test, so a held Ctrl
        // or Alt only matters for keys that belong to the cabinet.
        if (!IsCoinKey(key) && !TryMapKey(key, out _) && !TryLayoutChord(key, out _, out _, out _))
        {
            return false;
        }

        // A Ctrl/Win/Alt chord belongs to the app and the OS, not the cabinet.
        if (IsChordModifierDown())
        {
            return false;
        }

        // A layout's own key binding beats the built-in keys and names its own board.
        if (TryLayoutChord(key, out var chordInput, out var chordCoin, out var chordBoard))
        {
            // HoldKey fails on auto-repeat because the key is already in _heldKeys, so a held key
            // injects one coin or one press, yet the repeats are still claimed by the return
            // below.
            if (HoldKey(key, chordBoard))
            {
                // A coin row injects on its channel at press time only; ReleaseKey later skips
                // rows that have a coin channel.
                if (chordCoin is int channel)
                {
                    _host.InjectCoin((byte)channel, chordBoard);
                }
                else
                {
                    _host.SetInputState(chordInput, down: true, board: chordBoard);
                }
            }
            return true;
        }

        // KeyboardBoard("coin") falls through to the default arm, so a coin goes to the station in
        // focus, or to board 0 when there are no player boards.
        if (IsCoinKey(key))
        {
            // A coin key inserts a coin worth 100.
            var board = KeyboardBoard("coin");
            if (HoldKey(key, board))
            {
                _host.InjectCoinWorth(100, board);
            }
        }
        else if (TryMapKey(key, out var input))
        {
            var board = KeyboardBoard(input);
            if (HoldKey(key, board))
            {
                _host.SetInputState(input, down: true, board: board);
            }
        }
        return true;
    }

    /// <summary>Remembers a freshly pressed key against the station it was aimed at.</summary>
    private bool HoldKey(VirtualKey key, int board)
    {
        // TryAdd returns false while the key is still held, which is how every caller tells a
        // first press from auto-repeat. The first press's board and time are kept, so the release
        // reaches that board even if focus moved in between.
        return _heldKeys.TryAdd(key, (board, DateTime.UtcNow));
    }

    /// <summary>
    /// Moves the keyboard to another station with Tab.
    /// </summary>
    /// <returns>True when Tab was a station switch and nothing else gets it.</returns>
    private bool TryCycleStation(VirtualKey key)
    {
        if (key != VirtualKey.Tab
            || _playerBoards.Count < 2
            || IsChordModifierDown()
            || TryLayoutChord(key, out _, out _, out _))
        {
            return false;
        }
        // A held Tab's repeats are claimed but do not move again.
        if (!HoldKey(key, _activeBoard))
        {
            return true;
        }
        // The third argument is true only while Shift is up, so Shift+Tab steps the other way
        // through _playerBoards from _focusedBoard.
        SetActiveBoard(StationFocus.Step(
            _playerBoards, _focusedBoard, !IsKeyDown(VirtualKey.Shift)));
        return true;
    }

    /// <summary>
    /// The empty-list test comes first, so with no player boards every input, ram-clear included,
    /// goes to board 0 rather than -1. With boards present, F7 (cash-door) always lands on 0, while
    /// Space (start) lands on _activeBoard.
    /// </summary>
    private int KeyboardBoard(string input)
    {
        if (_playerBoards.Count == 0)
        {
            return 0;
        }
        return input switch
        {
            // RAM clear and the cabinet's doors and system commands do not follow the
            // station in focus.
            "ram-clear" => -1,
            "cash-door" or "serv-door" or "hopp-door" or "test" or "dump" or "refill" or "topup" => 0,
            _ => _activeBoard,
        };
    }

    /// <summary>
    /// The chord row a key press selects: input, coin channel, and the board that owns both.
    /// Prefers the row for the station in focus, then falls back to the first matching row.
    /// </summary>
    private bool TryLayoutChord(VirtualKey key, out string input, out int? coinChannel, out int board)
    {
        // The outputs are reset up front, so a false return leaves input empty, no coin channel
        // and board 0.
        input = string.Empty;
        coinChannel = null;
        board = 0;
        var fallback = false;
        foreach (var (chord, rowInput, rowCoin, rowBoard) in Cabinet.KeyBindings)
        {
            // Only rows with no modifiers can match here, so a binding that needs Shift or Ctrl
            // never fires through this path.
            if (chord.Modifiers != 0 || chord.Key != (int)key)
            {
                continue;
            }
            // A row for the focused station returns at once; otherwise the first matching row in
            // KeyBindings order is kept. For example, rows for one key on boards 2 and 3 yield
            // board 3 when _activeBoard is 3, and board 2 when _activeBoard is 1.
            if (rowBoard == _activeBoard)
            {
                input = rowInput;
                coinChannel = rowCoin;
                board = rowBoard;
                return true;
            }
            if (!fallback)
            {
                fallback = true;
                input = rowInput;
                coinChannel = rowCoin;
                board = rowBoard;
            }
        }
        return fallback;
    }

    private bool ReleaseKey(VirtualKey key)
    {
        // In edit mode a key that was not pressed for the machine is left to the editor.
        if (_editMode && !_heldKeys.ContainsKey(key))
        {
            return false;
        }
        // This also covers a key whose press went unrecorded, such as one pressed while the
        // gallery was open or a modifier was down.
        if (!_heldKeys.Remove(key, out var held))
        {
            // Not pressed here, but still one of the machine's keys.
            return IsCoinKey(key)
                || TryMapKey(key, out _)
                || TryLayoutChord(key, out _, out _, out _);
        }
        // A press shorter than MinPressHoldMs passes on the shortfall, so the machine still sees a
        // press of at least that length; Math.Max gives zero for longer presses. Were
        // MinPressHoldMs 100, a 30 ms tap would pass 70 and a 250 ms hold would pass 0.
        var elapsedMs = (int)(DateTime.UtcNow - held.At).TotalMilliseconds;

        // The binding is looked up again at release, preferring the row for the board recorded at
        // press time, and the release is sent to that board.
        if (TryHeldChord(key, held.Board, out var chordInput, out var chordCoin))
        {
            // Coin channels are strobes: a release must not touch them.
            if (chordCoin is null)
            {
                _host.SetInputState(chordInput, down: false, Math.Max(0, MinPressHoldMs - elapsedMs), held.Board);
            }
            return true;
        }

        // Built-in coin keys reach this point and send nothing, since a coin is a one-shot
        // injection, but they are still claimed.
        if (TryMapKey(key, out var input))
        {
            _host.SetInputState(input, down: false, Math.Max(0, MinPressHoldMs - elapsedMs), held.Board);
        }
        return true;
    }

    /// <summary>
    /// The unmodified chord row for a held key: the row for the board its press went to, else the
    /// row TryLayoutChord finds.
    /// </summary>
    private bool TryHeldChord(VirtualKey key, int board, out string input, out int? coinChannel)
    {
        foreach (var (chord, rowInput, rowCoin, rowBoard) in Cabinet.KeyBindings)
        {
            if (chord.Modifiers == 0 && chord.Key == (int)key && rowBoard == board)
            {
                input = rowInput;
                coinChannel = rowCoin;
                return true;
            }
        }
        return TryLayoutChord(key, out input, out coinChannel, out _);
    }

    /// <summary>
    /// Shift is not in this set, so Shift plus a key still reaches the cabinet.
    /// </summary>
    private static bool IsChordModifierDown() =>
        IsKeyDown(VirtualKey.Control) || IsKeyDown(VirtualKey.Menu)
        || IsKeyDown(VirtualKey.LeftWindows) || IsKeyDown(VirtualKey.RightWindows);

    /// <summary>
    /// Reads the live key state for the current thread instead of the event's own modifier flags.
    /// </summary>
    private static bool IsKeyDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Losing focus with a key still held would leave that input pressed forever, so
    /// everything is released when the window stops being the foreground one.
    /// </summary>
    private void OnWindowActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            FinishNudgeBurst();
            ReleaseHeldInputs();
        }
        else
        {
            // Give keyboard focus back to the root so its key handlers see every release.
            RootGrid.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Unlike ReleaseKey, this sends releases with no minimum-hold padding, and entries for coin
    /// keys and Tab are simply dropped.
    /// </summary>
    private void ReleaseHeldInputs()
    {
        // Works on a copy of the entries, and each release goes to the board recorded with its
        // press.
        foreach (var (key, held) in _heldKeys.ToArray())
        {
            if (TryHeldChord(key, held.Board, out var input, out var coin))
            {
                if (coin is null)
                {
                    _host.SetInputState(input, down: false, board: held.Board);
                }
                continue;
            }
            if (TryMapKey(key, out var machineInput))
            {
                _host.SetInputState(machineInput, down: false, board: held.Board);
            }
        }
        _heldKeys.Clear();

        // Inputs held down with the pointer are released too.
        foreach (var (input, board) in _pointerHeldInputs.ToArray())
        {
            _host.SetInputState(input, down: false, board: board);
        }
        _pointerHeldInputs.Clear();
    }

    private static bool IsCoinKey(VirtualKey key) =>
        key is VirtualKey.Number0 or VirtualKey.C or VirtualKey.NumberPad0;

    /// <summary>
    /// Any unlisted key gives an empty string and false. Digits 1 to 3 on the number row and on the
    /// numpad share holds, while 0 on either is a coin key, not a hold.
    /// </summary>
    private static bool TryMapKey(VirtualKey key, out string input)
    {
        input = key switch
        {
            VirtualKey.Space => "start",
            VirtualKey.A => "autoplay",
            VirtualKey.Enter => "transfer",
            VirtualKey.Escape => "cancel",
            // The key under Esc on most layouts (grave/tilde): a second cancel key.
            (VirtualKey)192 => "cancel",
            VirtualKey.Number1 or VirtualKey.NumberPad1 => "hold-1",
            VirtualKey.Number2 or VirtualKey.NumberPad2 => "hold-2",
            VirtualKey.Number3 or VirtualKey.NumberPad3 => "hold-3",
            VirtualKey.F3 => "dump",    // RAM dump
            VirtualKey.F4 => "topup",   // coin top-up
            VirtualKey.F5 => "test",    // test mode
            VirtualKey.F6 => "refill",  // hopper refill
            VirtualKey.F7 => "cash-door",    // cash door
            VirtualKey.F8 => "serv-door",    // service door
            VirtualKey.F9 => "hopp-door",    // hopper door
            VirtualKey.F12 => "ram-clear",  // RAM clear
            _ => string.Empty,
        };
        return input.Length > 0;
    }

    /// <summary>
    /// OpenOrFocus is handed a getter, a setter and a factory for _keyMappingWindow. The entries
    /// are built from the current layout, and ApplyKeyMappingChange is the callback used for edits.
    /// </summary>
    private void OnMenuCabinetKeyMapping(object sender, RoutedEventArgs e)
    {
        if (_editModel is null)
        {
            SetStatus("There is no layout open to map.");
            return;
        }

        DalvidexWindowChrome.OpenOrFocus(
            () => _keyMappingWindow,
            value => _keyMappingWindow = value,
            () => new KeyMappingWindow(
                _editModel.Name + ": every button and coin shortcut in this layout",
                BuildKeyMappingEntries(),
                ApplyKeyMappingChange));
    }

    /// <summary>
    /// AdoptLayout calls this first, because the window's entries carry element ids from the layout
    /// being replaced.
    /// </summary>
    private void CloseKeyMappingWindow()
    {
        _keyMappingWindow?.Close();
    }

    private IReadOnlyList<KeyMappingEntry> BuildKeyMappingEntries()
    {
        if (_editModel is null)
        {
            return [];
        }

        // Only ButtonElements are listed. The binding column shows the coin channel when one is
        // set, even if Input is also filled, then the input, then "(unbound)".
        return _editModel.Elements
            .OfType<ButtonElement>()
            .Select(button =>
            {
                var id = button.Id;
                var name = ButtonName(button);
                var boundTo = button.CoinChannel is int channel
                    ? $"Coin channel {channel}"
                    : string.IsNullOrWhiteSpace(button.Input) ? "(unbound)" : button.Input;
                return new KeyMappingEntry(id, name, boundTo, button.Key);
            })
            .ToList();
    }

    /// <summary>
    /// Falls back from Name to Caption to "Button " plus the id; a whitespace-only name or caption
    /// counts as missing.
    /// </summary>
    private static string ButtonName(ButtonElement button)
    {
        if (!string.IsNullOrWhiteSpace(button.Name))
        {
            return button.Name;
        }
        if (!string.IsNullOrWhiteSpace(button.Caption))
        {
            return button.Caption;
        }
        return "Button " + button.Id;
    }

    /// <summary>
    /// When the new chord clashes with another button, that button's key is cleared first and then
    /// the edited button takes the chord. Both replacements go into one undo action, so a single
    /// undo restores both.
    /// </summary>
    private void ApplyKeyMappingChange(KeyMappingEntry entry, KeyChord? chord, KeyMappingEntry? conflict)
    {
        if (_editModel?.Find(entry.Id) is not ButtonElement edited)
        {
            return;
        }

        var changes = new List<(LayoutElement Before, LayoutElement After)>();
        // The conflicting button is cleared even if the edited one turns out unchanged, so the
        // undo action may hold only that clearing.
        if (conflict is not null && _editModel.Find(conflict.Id) is ButtonElement previous)
        {
            var cleared = previous with { Key = null };
            _editModel.Replace(cleared);
            changes.Add((previous, cleared));
        }

        var updated = edited with { Key = chord };
        // Records compare by value, so rebinding to the same chord adds no change; with no
        // conflict either, the method returns without marking the layout dirty.
        if (updated != edited)
        {
            _editModel.Replace(updated);
            changes.Add((edited, updated));
        }

        if (changes.Count == 0)
        {
            return;
        }

        // The undo entry is pushed before the refresh calls, and those calls bring the rendered
        // layout, element list, menus and property dock up to the new key.
        _undo.Push(new ElementReplaceAction(_editModel, changes));
        MarkDirty();
        RenderWorkingLayout();
        RebuildElementList();
        UpdateEditMenuState();
        RefreshPropertyDockValues();
    }

    /// <summary>
    /// Applies the command line's sound, stats panel, autoplay, kiosk and arcade tile choices.
    /// </summary>
    private void ApplyLaunchMode()
    {
        // Each setting applies only when the command line gave it, and Stats is nullable, so an
        // absent flag leaves the stats panel untouched.
        if (_modeRequest.Sound is bool sound)
        {
            SetSoundOn(sound);
        }
        if (_modeRequest.Stats is bool stats)
        {
            _statsOverride = stats;
            MenuStatsPanel.IsChecked = stats;
            StatsPanelToggle.IsChecked = stats;
            ApplyStatsPanelVisibility();
        }
        if (_modeRequest.Autoplay)
        {
            SetAutoplay(true);
        }
        // EnterKiosk handles a chromeless window itself, so EnterArcadeTile runs only when kiosk
        // was not requested.
        if (_modeRequest.Kiosk)
        {
            EnterKiosk();
        }
        else if (_arcadeChromeless)
        {
            EnterArcadeTile();
        }
    }

    /// <summary>
    /// Kiosk mode: the running game, nothing else. Without an open machine the lock is not
    /// applied. Otherwise the welcome is hidden, the window goes fullscreen (an arcade tile
    /// drops its title bar, toolbar and status bar instead), the stats panel follows the
    /// command line, and Ctrl+Shift+Q quits while Ctrl+Shift+G toggles autoplay.
    /// </summary>
    private void EnterKiosk()
    {
        // An empty RomPath means no machine is running, so the window stays unlocked and only a
        // status message is shown.
        if (_host.Profile.RomPath.Length == 0) { SetStatus("No machine could be opened, so the kiosk lock was not applied."); return; }
        _kioskMode = true;
        // Unlike ApplyLaunchMode, a missing Stats flag here turns the panel off.
        _statsOverride = _modeRequest.Stats ?? false;
        MenuStatsPanel.IsChecked = _statsOverride.Value;
        StatsPanelToggle.IsChecked = _statsOverride.Value;
        HideWelcome();
        if (_arcadeChromeless)
        {
            ApplyTitleBarVisibility();
            ApplyToolbarVisibility();
            ApplyStatusBarVisibility();
        }
        else
        {
            SetFullscreen(true);
        }
        ApplyNoticeVisibility();
        ApplyBodyLayout();
        ApplyStatsPanelVisibility();
        RegisterKioskAccelerators();
        SetStatus(string.Empty);
    }

    private void RegisterKioskAccelerators()
    {
        // ExitKiosk closes the window rather than restoring an unlocked view.
        AddAppKey(VirtualKey.Q, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, ExitKiosk, availableInKiosk: true);
        AddAppKey(VirtualKey.G, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, ToggleActiveStationAutoplay, availableInKiosk: true);
    }

    private void ExitKiosk()
    {
        Close();
    }

    /// <summary>
    /// The board list for the lamp-matrix dialog: the host board (the top box when one
    /// is linked) and the stations, in board order, one entry per machine.
    /// </summary>
    internal IReadOnlyList<(int Board, string Label)> LampMatrixBoards()
    {
        // With no layout, or no host entry, the host is board 0. It is merged with the station
        // boards and sorted, so labels follow board order, and only the host can be labelled as
        // the top box. A top-box host 0 with stations 1 and 2 gives Top box, Station 1, Station 2;
        // a plain host gives Station 1, 2, 3.
        var hostBoard = _layout?.HostBoard()?.Board ?? 0;
        var hasLayoutTopBox = _layout?.HostBoard()?.Role == RomRole.TopBox;
        int? topBoard = hasLayoutTopBox ? hostBoard : null;
        var boards = new List<int> { hostBoard };
        boards.AddRange(_host.Profile.Stations.Select(station => station.Board));
        boards.Sort();
        // A lone board is labelled with the profile's name instead of Station 1.
        if (boards.Count == 1)
        {
            return [(boards[0], _host.Profile.Name)];
        }
        var result = new List<(int Board, string Label)>(boards.Count);
        var station = 0;
        foreach (var board in boards)
        {
            result.Add(board == topBoard ? (board, "Top box") : (board, $"Station {++station}"));
        }
        return result;
    }

    /// <summary>
    /// One board's named-lamp catalogue: its image's own table when it has one,
    /// else the default catalogue.
    /// </summary>
    internal IReadOnlyDictionary<string, CabinetLampDefinition> LampsForBoard(int board) =>
        LampCatalogueFor(board);

    /// <summary>
    /// True when one board's program record declares its own lamp table.
    /// </summary>
    internal bool BoardHasOwnLampTable(int board)
    {
        if (_layout is null)
        {
            return false;
        }
        // The digest is hashed from the ROM file on disk; an empty digest, no stored record, or a
        // record with no lamps all count as no table.
        return BoardImageDigests(_layout).TryGetValue(board, out var digest)
            && digest is { Length: > 0 }
            && ProgramRecordStore.Default.TryGet(digest, out var record)
            && record?.Lamps is { Count: > 0 };
    }

    /// <summary>
    /// One board's lamp states: the matrix rows, and the named states where its program
    /// declares a lamp table. False when the read fails.
    /// </summary>
    internal bool TryGetBoardLampStates(int board, out IReadOnlyList<uint>? rows, out IReadOnlyDictionary<string, bool>? named)
    {
        return TryGetLampStates(board, out rows, out named);
    }

    internal void CopyLampText(string text, string notice)
    {
        CopyTextToClipboard(text, notice);
    }

    private IReadOnlyDictionary<string, CabinetLampDefinition> LampCatalogueFor(int board)
    {
        if (_layout is null)
        {
            return CabinetLampCatalog.Definitions;
        }
        // Uses the same digest lookup as BoardHasOwnLampTable, but falls back to the default
        // catalogue when there is no layout or no digest.
        return BoardImageDigests(_layout).TryGetValue(board, out var digest) && digest is { Length: > 0 }
            ? CabinetLampCatalog.ForImage(digest)
            : CabinetLampCatalog.Definitions;
    }

    /// <summary>
    /// The named lamp wired to this matrix cell, if the catalogue names one.
    /// </summary>
    internal static (string Name, string DisplayName)? NamedLampAt(
        IReadOnlyDictionary<string, CabinetLampDefinition> lamps, int row, int column)
    {
        // A linear scan in the dictionary's enumeration order; if two names share a cell,
        // whichever comes first wins.
        foreach (var (name, lamp) in lamps)
        {
            if (lamp.MatrixRow == row && lamp.MatrixColumn == column)
            {
                return (name, lamp.DisplayName);
            }
        }
        return null;
    }

    private void CopyTextToClipboard(string text, string notice)
    {
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage
        {
            RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy,
        };
        data.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        SetStatus(notice);
    }

    internal Dalvidex.Layout.LayoutManifest? Layout => _layout;
    internal string? LayoutPath => _layoutPath;

    /// <summary>
    /// The cabinet profile of the running machine.
    /// </summary>
    internal CabinetProfile MachineProfile => _host.Profile;

    private void RegisterCabinetLayoutHandlers()
    {
        // Pointer inputs are tracked so ReleaseHeldInputs can let them go on focus loss. A press
        // is sent with no hold time, and a release passes the full MinPressHoldMs rather than the
        // shortfall that ReleaseKey works out from elapsed time.
        Cabinet.InputChanged += (_, args) =>
        {
            TrackPointerHeldInput(args.Input, args.Down, args.Board);
            _host.SetInputState(args.Input, args.Down, delayMs: args.Down ? 0 : MinPressHoldMs, board: args.Board);
        };
        Cabinet.CoinInserted += (_, args) => _host.InjectCoin(args.Channel, args.Board);
    }

    private void AdoptLayout(LayoutManifest manifest, Dictionary<string, byte[]> assets, IReadOnlyDictionary<string, BitmapImage> artwork, string path)
    {
        // The key-mapping window closes first so it never edits ids from the old layout. Assets,
        // artwork and path are stored before the edit model is built, and undo, selection, groups
        // and the edit board are reset before the first render.
        CloseKeyMappingWindow();
        DisarmFormatPainter(false);
        _layoutAssets = assets;
        _layoutArtwork = artwork;
        _layoutPath = path;
        // The autosave follows the path: a layout opened in edit mode gains it, one without a file
        // loses it.
        StartOrStopAutosave();
        _editModel = new LayoutEditModel(manifest);
        // Loaded before anything renders, so the first paint already has the layout's skin.
        InitialiseSkinState(manifest);
        _undo.ResetToCurrent(_editModel);
        _selected.Clear();
        ClearGroups();
        _editBoard = null;
        // MarkSaved runs before rendering, so a freshly loaded layout starts with no unsaved
        // changes.
        MarkSaved();
        RenderWorkingLayout();
        RebuildBoardFilter();
        RebuildElementList();
        OnSelectionChanged(syncList: true);
    }

    /// <summary>
    /// _layout is replaced only after Cabinet.Load succeeds, so a layout that fails to render
    /// leaves the last good one in place for lamp and board lookups. The editor layer is rebuilt
    /// either way.
    /// </summary>
    private void RenderWorkingLayout()
    {
        if (_editModel is null)
        {
            return;
        }
        ReanchorFromPhoto();
        var manifest = _editModel.ToManifest();
        try
        {
            Cabinet.Load(manifest, _reelLibrary, BoardImageDigests(manifest), _symbolImages,
                _layoutArtwork, _activeSkinId);
            _layout = manifest;
        }
        catch (Exception ex) when (ex is NotSupportedException
                                    or KeyNotFoundException
                                    or InvalidOperationException)
        {
            SetStatus("Could not render the layout: " + ex.Message);
        }
        RebuildEditorLayer();
    }

    /// <summary>
    /// The image digest of every board the layout drives, recomputed from the ROM files
    /// actually on disk rather than trusted from the bundle.
    /// </summary>
    private IReadOnlyDictionary<int, string> BoardImageDigests(LayoutManifest manifest)
    {
        // The ROM paths come from _startup.Profile; the manifest only decides whether the host
        // gets an entry. A station with the same board number as the host overwrites the host's
        // digest.
        var digests = new Dictionary<int, string>();

        var host = manifest.HostBoard();
        if (host is not null)
        {
            digests[host.Board] = RomImageDigest.ForFile(_startup.Profile.RomPath);
        }
        foreach (var station in _startup.Profile.Stations)
        {
            digests[station.Board] = RomImageDigest.ForFile(station.RomPath);
        }
        return digests;
    }

    private static IReadOnlyDictionary<string, BitmapImage> UnpackArtwork(LayoutBundle bundle) =>
        UnpackArtwork(bundle.Manifest.Id, bundle.Assets);

    /// <summary>Rebuilds the artwork cache from the working bundle's assets.</summary>
    private void RefreshLayoutArtwork() => _layoutArtwork = UnpackArtwork(_editModel?.Id ?? string.Empty, _layoutAssets);

    /// <summary>
    /// Each asset is written to a folder named after the layout id under the data directory's
    /// layout-cache, or to "unnamed" when the id is empty, and the BitmapImage loads from that
    /// file. Only the file name of each asset path is kept, so two same-named assets in different
    /// folders share one file and the last write wins. Lookups stay keyed by the full path,
    /// ignoring case.
    /// </summary>
    private static IReadOnlyDictionary<string, BitmapImage> UnpackArtwork(string layoutId, IReadOnlyDictionary<string, byte[]> assets)
    {
        var result = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        if (assets.Count == 0)
        {
            return result;
        }

        var folder = Path.GetFileName(layoutId);
        var dir = Path.Combine(DalvidexStorage.DataDirectory, "layout-cache", folder is { Length: > 0 } and not "." and not ".." ? folder : "unnamed");
        Directory.CreateDirectory(dir);
        foreach (var (path, bytes) in assets)
        {
            try
            {
                var file = Path.Combine(dir, Path.GetFileName(path));
                File.WriteAllBytes(file, bytes);
                result[path] = new BitmapImage(new Uri(file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Artwork is optional; an element without it simply draws nothing.
            }
        }
        return result;
    }

    // ---- Linked cabinets ----

    /// <summary>How many stations a linked cabinet can hold beside its host.</summary>
    private static int MaxLinkedStations => PlutoFpga.TerminalIdPlugNibbles.Length - 1;

    /// <summary>
    /// These menu handlers start the async work and discard the task, so they return at once.
    /// </summary>
    private void OnMenuFileNewLinkedCabinet(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        _ = NewLinkedCabinetAsync();

    private void OnMenuCabinetAddStation(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        _ = AddStationAsync();

    private void OnMenuCabinetRemoveStation(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        _ = RemoveStationAsync();

    /// <summary>
    /// Picks a single machine's layout file, or a program file whose generated face in the
    /// shipped library stands in for it. Without such a face it says so rather than guessing.
    /// </summary>
    private LinkedSource? PickLinkedSource(string prompt)
    {
        // The picker opens in the folder LayoutsLocation picks from the settings and current
        // layout path. A .dalvidex file is read directly; any other file is hashed and matched by
        // digest to a single-board face.
        var file = FileDialog.PickSingleFile(
            WindowHandle,
            LayoutsLocation.StartFolderFor(_settings, _layoutPath),
            [
                ("Cabinet layout or Pluto 6 program (*.dalvidex;*.s19)", "*.dalvidex;*.s19"),
                ("All files", "*.*"),
            ],
            prompt);
        if (file is null)
        {
            return null;
        }

        var fileName = Path.GetFileName(file);
        if (string.Equals(Path.GetExtension(file), ".dalvidex", StringComparison.OrdinalIgnoreCase))
        {
            return LoadSourceBundle(file, fileName);
        }

        string digest;
        try
        {
            digest = Dalvidex.Editing.GeneratedFaces.FileSha256(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetStatus("Could not read " + fileName + ": " + exception.Message);
            return null;
        }

        // The face is looked up in the shipped library's generated folder by the program's digest.
        var repository = CabinetProfileFactory.RepositoryRoot() ?? AppContext.BaseDirectory;
        var shipped = LayoutsLocation.ShippedFolder();
        var generated = shipped is null ? null : Path.Combine(shipped, "generated");
        var face = generated is null ? null : GeneratedFaces.FindSingleBoardFace(repository, generated, digest);
        if (face is null)
        {
            SetStatus(fileName + " has no face: no generated layout in the shipped library draws that program, so there is nothing to seat. Generate its face first, or pick a layout instead.");
            return null;
        }

        return LoadSourceBundle(face, Path.GetFileName(face));
    }

    /// <summary>
    /// Only a bundle with exactly one ROM can be seated. Its recorded SHA-256 is used when present;
    /// otherwise the ROM path is resolved against the bundle's path and hashed on disk, and an
    /// unresolvable path rejects the source.
    /// </summary>
    private LinkedSource? LoadSourceBundle(string path, string name)
    {
        LayoutBundle bundle;
        try
        {
            // Read failures of the listed kinds become a status message and a null result; any
            // other exception still propagates.
            bundle = LayoutBundleReader.ReadFile(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                or InvalidDataException or UnsupportedSchemaVersionException
                                                or UnsupportedFeatureException or System.Text.Json.JsonException)
        {
            SetStatus("Could not read " + name + ": " + exception.Message);
            return null;
        }

        if (bundle.Manifest.Roms.Count != 1)
        {
            SetStatus(bundle.Manifest.Roms.Count == 0
                ? name + " declares no ROM, so there is no machine to seat."
                : name + " is already a linked cabinet; choose a single machine's layout or its program.");
            return null;
        }

        var rom = bundle.Manifest.Roms[0];
        var digest = rom.Sha256;
        if (digest is null || digest.Length == 0)
        {
            var resolved = CabinetProfileFactory.ResolveRom(rom.Path, path);
            if (resolved is null)
            {
                SetStatus(name + " references a ROM that is not here: " + rom.Path);
                return null;
            }
            digest = GeneratedFaces.FileSha256(resolved);
        }
        return new LinkedSource(bundle.Manifest, bundle.Assets, rom, digest, path);
    }
}
