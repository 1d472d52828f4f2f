/*
 * Holds the parts of the main window that run dialogs. These cover writing re-check notes after a
 * style comes from another machine, choosing a completed game to rewind to, and offering to
 * recover autosaved layout edits. The methods share `_layoutPath`, `_editModel`, `_host` and
 * `RootGrid.XamlRoot`.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Core.Devices;
using Dalvidex.Core.State;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Windows.Graphics;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Writes the notes file at a path derived from the saved layout path, so it needs a saved
    /// layout. The notes title is the edit model's manifest name, or else the layout file name
    /// without its extension: "C:\layouts\Club.dalvidex" gives "Club".
    /// </summary>
    private async Task PromptWriteRecheckNotesAsync(string? sourceFileName, string? styleName)
    {
        // An unsaved layout has no folder to write the notes into, so it only gets a status hint.
        if (_layoutPath == null)
        {
            SetStatus("Imported from a different machine. Save the layout, and the next such import can leave re-check notes beside it.");
            return;
        }
        var dialog = new ContentDialog
        {
            Title = "Write re-check notes?",
            Content = "The style came from a different machine. DALVIDEX can write a plain-text notes file beside the layout listing what to re-check: lamp bindings, button bindings, reel windows and symbols, display bindings and coin channels.",
            PrimaryButtonText = "Write notes",
            CloseButtonText = "No thanks",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        // Close, Escape or any other non-primary result leaves no notes file behind.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var target = SkinImportNotes.PathFor(_layoutPath);
        try
        {
            // File.WriteAllText replaces any notes file already at the target path.
            File.WriteAllText(target, SkinImportNotes.Build(_editModel?.ToManifest().Name ?? Path.GetFileNameWithoutExtension(_layoutPath), sourceFileName, styleName, DateTimeOffset.Now));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only disk and permission failures are reported here; any other exception type still
            // propagates to the caller.
            SetStatus("Could not write the notes: " + ex.Message); return;
        }
        SetStatus("Re-check notes written to " + Path.GetFileName(target) + ".");
    }

    /// <summary>
    /// Builds one list row per frame, in the order `_host.RewindFrames` returns them. Each row's
    /// Tag carries the frame Id, which is read back after Restore to pick the frame.
    /// </summary>
    private async void OnRewind(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<GameRewindFrame> frames = _host.RewindFrames;
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MinWidth = 430, MaxHeight = 360 };
        foreach (var frame in frames)
            list.Items.Add(new ListViewItem
            {
                Content = $"Game {frame.GameNumber:N0}   {frame.CapturedAt.ToLocalTime():HH:mm:ss}   credit {Pounds(frame.CreditPence)}   bank {Pounds(frame.BankPence)}",
                Tag = frame.Id,
            });
        // Preselecting the first row lets Restore work straight away; with no frames the list
        // stays empty and Restore starts disabled.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = frames.Count == 0 ? "No completed games have reached a rewind boundary yet." : "Newest completed game first. Restoring removes only the newer entries.", TextWrapping = TextWrapping.Wrap },
                list,
            },
        };
        var dialog = new ContentDialog
        {
            Title = "Rewind", Content = content, PrimaryButtonText = "Restore", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = list.SelectedItem != null, XamlRoot = RootGrid.XamlRoot,
        };
        // Keeps Restore enabled only while a row is selected, so the Tag read below has a row to
        // come from.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem != null;
        // The pattern matches only when Tag holds a boxed long, which is the type stored from
        // `frame.Id`. The restore is only requested here; the status says it is under way, not
        // finished.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedItem is ListViewItem { Tag: long id })
        {
            _host.RequestRewind(id);
            SetStatus("Restoring the selected completed game.");
        }
    }

    /// <summary>
    /// Offers recovery at most once per window. A missing XamlRoot returns before the flag is set,
    /// so a later call can still offer.
    /// </summary>
    private async Task OfferRecoverUnsavedAdjustmentAsync()
    {
        if (_recoveryOffered || RootGrid.XamlRoot == null) return; _recoveryOffered = true;
        // Both the autosave and the saved layout must exist on disk.
        string? autosave = AutosavePath; if (autosave == null || _layoutPath == null || !File.Exists(autosave) || !File.Exists(_layoutPath)) return;
        // Compares UTC write times. An autosave no newer than the layout is stale and is deleted:
        // an autosave written at 10:00 against a layout saved at 10:05 is discarded without
        // asking.
        DateTime unsaved = File.GetLastWriteTimeUtc(autosave), disk = File.GetLastWriteTimeUtc(_layoutPath); if (unsaved <= disk) { DeleteAutosave(); return; }
        var dialog = new ContentDialog
        {
            Title = "Recover unsaved layout changes?",
            Content = "DALVIDEX found edits to \"" + Path.GetFileName(_layoutPath) + "\" that were never saved. This is the cabinet's face - where the lamps, buttons and reel windows sit - not the machine's credit, meters or memory, which are unaffected either way.\n\nSaved layout: " + LocalStamp(disk) + "\nUnsaved edits: " + LocalStamp(unsaved),
            PrimaryButtonText = "Recover the edits", CloseButtonText = "Keep the saved layout", DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot,
        };
        // Declining deletes the autosave, so the same edits are not offered again.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) { DeleteAutosave(); SetStatus("The unsaved layout edits were discarded."); return; }
        // Adopts the autosaved bundle under the original `_layoutPath`, so Save writes back to the
        // real layout. MarkDirty keeps the recovered edits marked unsaved, and the autosave is
        // deleted only after adoption succeeds. If reading fails, the failure is logged and the
        // unreadable autosave is deleted.
        try { LayoutBundle bundle = LayoutBundleReader.ReadFile(autosave); AdoptLayout(bundle.Manifest, bundle.Assets, UnpackArtwork(bundle), _layoutPath); RebuildElementList(); MarkDirty(); DeleteAutosave(); SetStatus("The unsaved layout edits have been recovered. Save to keep them."); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnsupportedSchemaVersionException or UnsupportedFeatureException or System.Text.Json.JsonException)
        { LoadFailureLog.Record("autosave-recovery", autosave, ex); DeleteAutosave(); SetStatus("The unsaved layout edits could not be read: " + ex.Message); }
    }
}
