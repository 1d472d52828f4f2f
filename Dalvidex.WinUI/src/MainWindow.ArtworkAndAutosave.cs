/*
 * Handles a set of layout editing actions: spacing three or more selected elements evenly along
 * one axis, and showing an element's artwork in a property row with Change and optional Clear
 * buttons. A picked image is imported into the layout's assets and then committed to the element.
 * Elements can also be bound to lamps through a picker or the clipboard. Each artwork or spacing
 * edit goes through the edit model, is committed, and then refreshes the dependent views. A
 * repeating dispatcher timer writes the whole layout bundle to a file next to the layout, but only
 * in edit mode, when the layout has a path, and when changes are pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Dalvidex.Core.Devices;
using Dalvidex.Layout;
using Dalvidex.Editing;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    private void Distribute(bool horizontally)
    {
        // Two elements leave nothing between them to move, so at least three are needed. The count
        // is checked again on the resolved records because they can number fewer than the
        // selection.
        if (_editModel is null || _selected.Count < 3)
            return;
        var chosen = SelectionRecords();
        if (chosen.Count < 3)
            return;
        // Sorting by leading edge decides the order. The first element keeps its start, and the
        // running position ends at the last element's far edge.
        var ordered = chosen.Select(item => (item.Id, Bounds: ElementBounds.Of(item.Element))).OrderBy(item => horizontally ? item.Bounds.X : item.Bounds.Y).ToArray();
        var first = ordered[0].Bounds;
        var last = ordered[^1].Bounds;
        var span = horizontally ? last.Right - first.X : last.Bottom - first.Y;
        var size = ordered.Sum(item => horizontally ? item.Bounds.Width : item.Bounds.Height);
        // The gap is the free space split across the n-1 spaces between elements. For example,
        // elements at X=0, 15 and 50 with widths 10, 10 and 20 give span 70, size 40 and gap 15,
        // so they land at X=0, 25 and 50.
        var gap = (span - size) / (ordered.Length - 1);
        // The gap goes negative when the widths add up to more than the span, meaning the elements
        // already overlap.
        if (gap < 0)
        {
            SetStatus("There is no room between those elements to space them out.");
            return;
        }
        var position = horizontally ? first.X : first.Y;
        foreach (var entry in ordered)
        {
            // Each element is moved in the model here, and the change is committed once afterwards
            // for the whole group.
            _editModel.SetBounds(entry.Id, horizontally ? entry.Bounds with { X = position } : entry.Bounds with { Y = position });
            position += (horizontally ? entry.Bounds.Width : entry.Bounds.Height) + gap;
        }
        CommitElementChange(chosen);
        UpdateResizeHandles();
        SetStatus(horizontally ? $"Spaced {Describe(chosen.Count)} evenly across." : $"Spaced {Describe(chosen.Count)} evenly down.");
    }

    /// <summary>
    /// Plain artwork rows pass no clear action, so they never show a Clear button.
    /// </summary>
    private void AddArtworkRow(string id, string? image) =>
        AddArtworkSlotRow("Artwork", image, () => ChangeArtwork(id), null);

    private void AddArtworkSlotRow(string header, string? image, Action pick, Action? clear, string? tooltip = null)
    {
        // The box is read-only, so the path can only change through the Change or Clear buttons.
        var value = new TextBox { Text = image ?? "(none)", IsReadOnly = true, VerticalAlignment = VerticalAlignment.Stretch };
        ToolTipService.SetToolTip(value, image ?? tooltip ?? "No artwork is currently assigned.");
        var browse = new Button { Content = "Change...", VerticalAlignment = VerticalAlignment.Stretch };
        browse.Click += (_, _) => pick();
        ToolTipService.SetToolTip(browse, "Choose a PNG or JPEG image");
        var panel = new Grid { ColumnSpacing = 6 };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(value, 0);
        Grid.SetColumn(browse, 1);
        panel.Children.Add(value);
        panel.Children.Add(browse);
        if (clear is not null)
        {
            // Clear is enabled only when an image path is non-empty. Its third column is added
            // only when a clear action is supplied.
            var empty = new Button { Content = "Clear", VerticalAlignment = VerticalAlignment.Stretch, IsEnabled = image is { Length: > 0 } };
            empty.Click += (_, _) => clear();
            ToolTipService.SetToolTip(empty, "Leave this slot empty");
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(empty, 2);
            panel.Children.Add(empty);
        }
        AddControlRow(header, panel);
    }

    private bool TryPickArtwork(out string assetPath)
    {
        // The out value must be assigned on every path. The importer then fills it through its out
        // argument.
        assetPath = string.Empty;
        // The dialog opens in the layout file's folder, or in the resolved layouts location when
        // the layout has no path yet.
        var source = FileDialog.PickSingleFile(WindowHandle, Path.GetDirectoryName(_layoutPath) ?? LayoutsLocation.Resolve(_settings),
            new[]
            {
                ("Image files (*.png;*.jpg;*.jpeg)", "*.png;*.jpg;*.jpeg"),
                ("PNG image (*.png)", "*.png"),
                ("JPEG image (*.jpg;*.jpeg)", "*.jpg;*.jpeg"),
            },
            "Choose artwork");
        // A cancelled dialog returns false without any status message.
        if (source is null)
            return false;
        string? note = null;
        if (!ImageAssetImporter.TryAdd(source, _layoutAssets, out assetPath, out note))
        {
            SetStatus(note ?? "The selected image could not be imported.");
            return false;
        }
        // Artwork is refreshed after a successful import so the new asset can be found before it
        // is committed.
        RefreshLayoutArtwork();
        return true;
    }

    private void ChangeArtwork(string id)
    {
        if (_editModel?.Find(id) is null || !TryPickArtwork(out var assetPath))
            return;
        var selected = ResolveActiveElement(_editModel!.Find(id)!);
        var current = selected switch
        {
            BackgroundElement background => background.Image,
            StaticImageElement still => still.Image,
            GlassOverlayElement glass => glass.Image,
            LampElement lamp => lamp.Image,
            ButtonElement button => button.Image,
            _ => null,
        };
        // Paths are compared with slashes normalised and case ignored, so "Art\a.png" and
        // "art/A.PNG" count as the same and nothing is committed.
        if (string.Equals(current?.Replace('\\', '/'), assetPath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("Artwork is unchanged.");
            return;
        }
        // With no active skin, a background change goes through the backdrop path, because
        // elements anchored to the photo may move as well.
        if (selected is BackgroundElement backdrop && _activeSkinId is null)
        {
            ChangeBackdropArtwork(backdrop, assetPath);
            return;
        }

        // Element types without an image case are returned unchanged.
        Commit<LayoutElement>(id, element => element switch
        {
            BackgroundElement background => background with { Image = assetPath },
            StaticImageElement still => still with { Image = assetPath },
            GlassOverlayElement glass => glass with { Image = assetPath },
            LampElement lamp => lamp with { Image = assetPath },
            ButtonElement button => button with { Image = assetPath },
            _ => element,
        });
        UpdatePropertyDock();
        SetStatus("Artwork changed.");
    }

    /// <summary>
    /// The caller's function decides which image property of the element receives the imported
    /// path.
    /// </summary>
    private void ChangeArtworkSlot(string id, Func<LayoutElement, string, LayoutElement> apply)
    {
        if (_editModel?.Find(id) is null || !TryPickArtwork(out var assetPath))
            return;
        Commit<LayoutElement>(id, element => apply(element, assetPath));
        UpdatePropertyDock();
        SetStatus("Artwork changed.");
    }

    private void ClearArtworkSlot(string id, Func<LayoutElement, string?, LayoutElement> apply, string note)
    {
        if (_editModel?.Find(id) is null)
            return;
        // Null is passed as the path, which leaves the slot empty.
        Commit<LayoutElement>(id, element => apply(element, null));
        UpdatePropertyDock();
        SetStatus(note);
    }

    private void ChangeBackdropArtwork(BackgroundElement backdrop, string assetPath)
    {
        if (_editModel is null)
            return;
        // The backdrop and every photo-anchored element are snapshotted first, so that anything
        // re-anchoring replaces can be recorded as before/after pairs.
        var beforeByAddress = _editModel.Elements
            .Where(element => element.Id == backdrop.Id || element.PhotoAnchor is not null)
            .ToDictionary(element => element.Id);
        _editModel.Replace(backdrop with { Image = assetPath });
        ReanchorFromPhoto();
        var changes = new List<(LayoutElement Before, LayoutElement After)>();
        foreach (var (id, before) in beforeByAddress)
        {
            // Comparing by reference keeps only the elements that were actually replaced, so the
            // undo action holds just the real changes.
            if (_editModel.Find(id) is { } after && !ReferenceEquals(before, after))
                changes.Add((before, after));
        }
        _undo.Push(new ElementReplaceAction(_editModel, changes));
        MarkDirty();
        RenderWorkingLayout();
        RebuildElementList();
        UpdateResizeHandles();
        UpdateEditMenuState();
        UpdatePropertyDock();
        SetStatus("Artwork changed.");
    }


    private void StartOrStopAutosave()
    {
        // The timer is created once and reused. It runs only in edit mode when the layout has a
        // path, since the autosave file is derived from that path.
        _autosaveTimer ??= CreateAutosaveTimer();
        if (_editMode && _layoutPath is not null)
            _autosaveTimer.Start();
        else
            _autosaveTimer.Stop();
    }

    private DispatcherQueueTimer CreateAutosaveTimer()
    {
        // A dispatcher queue timer raises Tick on the window's thread, so the autosave reads the
        // edit model on the same thread that edits it.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = AutosaveInterval;
        timer.IsRepeating = true;
        timer.Tick += (_, _) => WriteAutosave();
        return timer;
    }

    /// Quietly keeps a crash-time copy of unsaved edits beside the layout file.
    private void WriteAutosave()
    {
        // Ticks do nothing unless changes are pending.
        if (!_autosavePending || _editModel is null || AutosavePath is not { } file)
            return;
        try
        {
            LayoutBundleWriter.WriteFile(new LayoutBundle(_editModel.ToManifest(), _layoutAssets), file);
            // The pending flag is cleared only after a successful write, so a failed write is
            // attempted again on the next tick.
            _autosavePending = false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Autosave is best-effort; the next pass retries.
        }
    }

    /// <summary>
    /// The file is the layout path with the suffix appended. It is null whenever the layout has no
    /// path.
    /// </summary>
    private string? AutosavePath => _layoutPath is null ? null : _layoutPath + AutosaveSuffix;

    private void DeleteAutosave()
    {
        if (AutosavePath is not { } file)
            return;
        try
        {
            // A missing file is not an error, and IO or access failures are ignored.
            if (File.Exists(file))
                File.Delete(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string LocalStamp(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // Days 11, 12 and 13 take "th"; otherwise the last digit decides, so 22 gives "nd" and 12
        // gives "th".
        var suffix = local.Day % 100 is 11 or 12 or 13 ? "th" : (local.Day % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        // The suffix is quoted so that its letters, such as the d in "nd", are not read as format
        // specifiers. The invariant culture keeps month names in English.
        return local.ToString($"d'{suffix}' MMMM yyyy 'at' HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// One tidy lamp-reference row: the binding as a catalogue-backed picker, plus the matrix clipboard.
    private void AddLampPickerRow(string elementId, string header, string? current, bool blankAllowed, Action<string> commit)
    {
        // Board 0 is used when the element cannot be found.
        var board = _editModel?.Find(elementId)?.Board ?? 0;
        var picker = new Button { Content = LampLabel(current, board), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        // Both handlers update the captured current value, so reopening the picker starts from the
        // latest binding.
        picker.Click += (_, _) => OpenLampPicker(picker, elementId, current, blankAllowed, lamp => { commit(lamp); current = lamp; picker.Content = LampLabel(lamp, board); });
        var paste = new Button { Content = "Paste" };
        ToolTipService.SetToolTip(paste, "Bind the lamp reference on the clipboard, copied from the lamp matrix.");
        paste.Click += async (_, _) =>
        {
            // A clipboard that names no lamp of this board binds nothing; PasteLampNameAsync puts
            // the reason in the status bar.
            if (await PasteLampNameAsync(board) is not { } lamp)
                return;
            commit(lamp);
            current = lamp;
            picker.Content = LampLabel(lamp, board);
            SetStatus($"Bound this element to '{lamp}'.");
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnSpacing = 4;
        row.Children.Add(picker);
        Grid.SetColumn(paste, 1);
        row.Children.Add(paste);
        AddControlRow(header, row);
    }

    private string LampLabel(string? lamp, int board)
    {
        if (lamp is not { Length: > 0 })
            return "(none)";
        // For example, a lamp found in the board's catalogue shows as the reference followed by
        // its display name. One that is absent shows "not on this machine".
        return LampCatalogueFor(board).TryGetValue(lamp, out var definition) ? $"{lamp}  -  {definition.DisplayName}" : $"{lamp}  -  not on this machine";
    }
}
