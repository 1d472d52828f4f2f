/*
 * The main window's prompts and menu commands that open dialogs: the save prompt every command
 * that replaces the layout asks first, the autosave recovery offered once the window has loaded,
 * the rewind and arcade menu items handed to their dialogs, and building a new linked cabinet.
 * It also reports where the reel strips came from, refreshes gallery thumbnails after a factory
 * reset, and pluralises counts.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Programs;
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Asks about unsaved layout changes before a command replaces or rewrites the layout. True
    /// when the command may go on: nothing was unsaved, the layout was saved, or the changes were
    /// discarded. False when the user cancels, or the save did not reach disk.
    /// </summary>
    private async Task<bool> PromptToSaveAsync(string title, string message)
    {
        if (!_dirty || _editModel is null)
        {
            return true;
        }
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords },
            PrimaryButtonText = "Save",
            SecondaryButtonText = "Don't save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
        };
        switch (await dialog.ShowAsync())
        {
            case ContentDialogResult.Primary:
                // A layout with no file, or a shipped one, goes through Save As; a cancelled
                // picker or a failed write leaves it dirty, which keeps the command from going on.
                SaveLayout();
                return !_dirty;
            case ContentDialogResult.Secondary:
                return true;
            default:
                return false;
        }
    }

    private Task OfferRecoveryAsync() => OfferRecoverUnsavedAdjustmentAsync();

    private Task ShowArcadeDialogAsync() => OnVenueArcadeClick(RootGrid, new RoutedEventArgs());

    private void OnMenuMachineRewind(object sender, RoutedEventArgs e) => OnRewind(sender, e);

    /// <summary>
    /// Builds a linked cabinet from a station machine, seated as many times as asked, with an
    /// optional master machine in the top box, then saves it as a new layout and restarts on it.
    /// </summary>
    private async Task NewLinkedCabinetAsync()
    {
        if (!await PromptToSaveAsync(
            "Save the layout first?",
            "A new linked cabinet replaces the cabinet's face, and this one has changes that have never been saved."))
        {
            return;
        }
        if (PickLinkedSource("Choose the station machine: the layout or program every seat runs") is not { } station)
        {
            return;
        }
        // The master is optional: cancelling its picker leaves the top box as a captioned placeholder.
        LinkedSource? master = PickLinkedSource("Choose the master machine for the top box, or cancel to build without one");
        if (master is not null
            && IsCataloguedPair(master.RomSha256, station.RomSha256) == false
            && !await ConfirmAsync(
                "Not a catalogued pair",
                $"The bring-up catalogue does not list {Path.GetFileName(master.BundlePath)} as the master of "
                + $"{Path.GetFileName(station.BundlePath)}.\nA master that does not know these stations may refuse to seat them.",
                "Link them anyway"))
        {
            return;
        }
        // The master reads its own seat count from its program; without one the house pattern stands.
        string? masterRom = master is null ? null : CabinetProfileFactory.ResolveRom(master.Binding.Path, master.BundlePath);
        CommunitySeating seating = masterRom is null ? CommunitySeating.House : CommunitySeating.ForProgramFile(masterRom);
        if (await PromptStationCountAsync(seating) is not int stations)
        {
            return;
        }

        LayoutManifest linked;
        var assets = new Dictionary<string, byte[]>(station.Assets, StringComparer.OrdinalIgnoreCase);
        try
        {
            linked = LinkedCabinetComposer.Compose(station.Face, master?.Face, master?.Binding, station.RomSha256, stations);
            if (master is not null)
            {
                linked = LinkedCabinetComposer.CarryMasterArtwork(linked, master.Assets, assets);
            }
        }
        catch (InvalidDataException error)
        {
            SetStatus("Could not build the linked cabinet: " + error.Message);
            return;
        }

        string? path = FileDialog.PickSaveFile(
            WindowHandle,
            LayoutsLocation.Resolve(_settings),
            Sanitise($"{station.Face.Name} x{stations}") + ".dalvidex",
            new (string, string)[] { ("Cabinet layout (*.dalvidex)", "*.dalvidex") },
            "dalvidex",
            "Save the linked cabinet");
        if (path is null)
        {
            return;
        }
        // A new file is a new cabinet, so it takes an id of its own rather than the station's.
        linked = linked with { Id = Guid.NewGuid().ToString("N"), Name = Path.GetFileNameWithoutExtension(path) };
        WriteAndRestart(new LayoutBundle(linked, assets), path, $"built as a linked cabinet of {stations} stations");
    }

    /// <summary>
    /// Says at start-up when the running program's reel strips do not come from its own tables:
    /// the built-in calibration, or the fallback program's strips when nothing is catalogued.
    /// </summary>
    private void ReportLegacyCalibration()
    {
        if (!_machineOpen || _host.Profile.RomSha256 is not { Length: > 0 } sha)
        {
            return;
        }
        if (ProgramRecordStore.Default.TryGet(sha, out ProgramRecord? record) && record?.Strips is not null)
        {
            return;
        }
        _calibrationNotice = _reelLibrary.IsCatalogued(sha)
            ? "Reel strips from the built-in calibration: this program's own tables are not on record"
            : "Reel strips not catalogued for this program: showing the fallback strips";
    }

    /// <summary>Caches the thumbnail of a rewritten bundle, so the gallery shows it as it now is.</summary>
    private static async Task RefreshThumbnailAsync(string path)
    {
        try
        {
            await Task.Run(() => MachineLibrary.CacheThumbnail(path));
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidDataException
                or UnsupportedSchemaVersionException or UnsupportedFeatureException
                or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException
                or ArgumentException or NotSupportedException)
        {
            // A missing thumbnail only leaves the gallery to draw one the next time it opens.
        }
    }

    /// <summary>"s" for any count but one.</summary>
    private static string Plural(int count) => count == 1 ? string.Empty : "s";
}
