// Out of the build: File > Import Skin as written against another skin model. Its helper types
// (CabinetSkinFileImporter, SkinImportResult, CabinetSkinStyleMerger, SkinMessages,
// RiscOsSkinSidecarStore, CabinetSkinAssetResolution, SkinNotes) exist nowhere in the four parts.
// The menu item runs ImportCabinetStyleAsync (src/MainWindow.ExtractAndImport.cs) instead. Moved unchanged from
// src/MainWindow.6.xaml.cs (now src/MainWindow.FormatPainterAndGroups.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Brings an artwork file into the open layout as a named style.</summary>
    private async Task ImportSkinAsync()
    {
        string path = await PickSkinFileAsync();
        if (path == null || _editModel == null) return;

        SkinImportResult result;
        try
        {
            result = await CabinetSkinFileImporter.ImportAsync(path, new CancellationTokenSource(TimeSpan.FromMinutes(3)).Token);
        }
        catch (Exception ex) { SetStatus(SkinMessages.ExplainImportFailure(ex)); return; }
        if (result?.Records is not { Count: > 0 }) { SetStatus("That file has no usable artwork."); return; }

        LayoutManifest current = _editModel.ToManifest();
        LayoutManifest after = CabinetSkinStyleMerger.MergeCandidates(current, result);
        if (ReferenceEquals(after, current)) { SetStatus(SkinMessages.AlreadyApplied); return; }

        string name = CabinetSkinStyleMerger.AssignedStyleName(current, result);
        _editModel.ResetTo(after);
        _selected.Clear();
        _editModel.CommitBaseline();
        _undo.ResetToCurrent(_editModel);
        SetDirty(false);
        await RefreshAvailableSkinsAsync();
        RenderWorkingLayout();
        RebuildElementList();
        OnSelectionChanged(true);
        SetStatus($"Imported after the last saved change: {result.Records.Count} pieces, named '{name}'.");
        await OfferImportNotesAsync(System.IO.Path.GetFileName(path), name);
    }

    /// <summary>Shows the imported style's notes once, in a dialog.</summary>
    private async Task OfferImportNotesAsync(string sourceFileName, string styleName)
    {
        byte[] riscOsAssets = await RiscOsSkinSidecarStore.LoadAssetPackAsync(_editModel);
        string notes = SkinNotes.FirstParagraph(
            CabinetSkinAssetResolution.BuildDocuments(_editModel.ToManifest(), riscOsAssets));
        string message = notes == null
            ? $"{sourceFileName} was imported as '{styleName}'. Find it in Edit > Appearance." +
              (riscOsAssets is { Length: > 0 } ? " RISC OS dimensions are kept beside the layout." : string.Empty)
            : $"{sourceFileName} was imported as '{styleName}'. Find it in Edit > Appearance.{Environment.NewLine}{Environment.NewLine}{notes}";
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Artwork imported",
            Content = message,
            CloseButtonText = "Close"
        };
        await dialog.ShowAsync();
    }
}
