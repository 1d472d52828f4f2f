/*
 * Kept out of the build (see README): the parts of MainWindow.14.xaml.cs (now
 * MainWindow.ReviewDialogs.cs) written against another model (LayoutStyle, MachineStore,
 * PhotoPanel, CabinetTailor, DalvidexEditModel, EmulatorSize...), which exists nowhere in the four
 * parts, and the second copy of LocalStamp. Moved unchanged.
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
using Dalvidex.Core.Diagnostics;
using Dalvidex.Core.State;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.Layout.Template;
using Dalvidex.Layout.Validation;
using Dalvidex.Session;
using Dalvidex.WebUi;
using Windows.Graphics;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Needs Edit Mode and a loaded edit model; otherwise it only sets a status message. Every
    /// button handler below works on `_editModel` and then calls refresh so the list shows the
    /// model's current styles.
    /// </summary>
    private async void OnManageStyles(object sender, RoutedEventArgs e)
    {
        if (!_editMode || _editModel == null) { SetStatus("Enter Edit Mode to manage cabinet styles."); return; }
        var styles = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MinHeight = 150,
            MaxHeight = 260,
        };
        var name = new TextBox { Header = "Style name", PlaceholderText = "Cabinet style name" };
        var message = new TextBlock { Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"], TextWrapping = TextWrapping.Wrap };
        // Returns null when nothing is selected or the selected item is not a LayoutStyle.
        LayoutStyle? selectedStyle() => styles.SelectedItem as LayoutStyle;
        // Rebuilds the list from the model after any change. It keeps the list's current selection
        // if one is still reported; otherwise it selects the style flagged IsSelected in
        // `_modelStyles`, which RefreshModelStyles has just updated.
        void refresh(Guid? id)
        {
            RefreshModelStyles(id);
            styles.ItemsSource = _editModel.LayoutStyles;
            styles.DisplayMemberPath = nameof(LayoutStyle.Name);
            styles.SelectedItem = selectedStyle() ?? _modelStyles.FirstOrDefault(s => s.IsSelected);
            // The name box mirrors the selection and is cleared when nothing is selected.
            name.Text = selectedStyle()?.Name ?? "";
        }
        var duplicate = new Button { Content = "Duplicate current", MinWidth = 128 };
        var rename = new Button { Content = "Rename", MinWidth = 88 };
        var delete = new Button { Content = "Delete", MinWidth = 88 };
        var import = new Button { Content = "Import skin...", MinWidth = 112 };
        var fromImage = new Button { Content = "Add photo skin from image...", MinWidth = 128 };

        var panel = new StackPanel { Spacing = 12, MinWidth = 520, Children = { styles, name, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { duplicate, rename, delete, import } }, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { fromImage } }, message } };
        var dialog = new ContentDialog { Title = "Manage cabinet styles", Content = panel, CloseButtonText = "Done", XamlRoot = RootGrid.XamlRoot };
        // Raises the dialog's maximum width to 620 so the 520-wide panel and its button row fit
        // without clipping.
        dialog.Resources["ContentDialogMaxWidth"] = 620d;

        styles.SelectionChanged += (_, _) => name.Text = selectedStyle()?.Name ?? "";
        // After duplicating, refresh selects the model's selected style id, so the new copy is
        // ready to rename.
        duplicate.Click += (_, _) => { _editModel.DuplicateCurrentLayoutStyle(); refresh(_editModel.SelectedLayoutStyleId); SetStatus("Style duplicated. Rename it, then Save."); };
        // The guard checks the list's selection: a built-in style, or no selection at all, gets
        // the message instead. The selected style is renamed through Mutate with a descriptive label.
        rename.Click += (_, _) => { if (selectedStyle() is { IsBuiltIn: false } style) { Mutate($"Rename style to '{name.Text}'", () => _editModel.RenameLayoutStyle(style.Id, name.Text)); refresh(style.Id); SetStatus("Renaming changes the style identity as well, so save as a new layout or overlay revision when prompted."); } else message.Text = "Built-in styles cannot be renamed."; };
        // When the model refuses a delete with InvalidOperationException, its message is shown
        // inside the dialog. After a delete, refresh(null) lets the selection fall back to the
        // style the model flags as selected.
        delete.Click += (_, _) => { if (selectedStyle() is { IsBuiltIn: false } style) { try { _editModel.DeleteLayoutStyle(style.Id); refresh(null); SetStatus("Cabinet style deleted."); } catch (InvalidOperationException ex) { message.Text = ex.Message; } } else message.Text = "Built-in styles cannot be deleted."; };
        import.Click += async (_, _) =>
        {
            // A desktop WinUI picker must be tied to a window handle before it is shown: this
            // window's own.
            var picker = new Windows.Storage.Pickers.FileOpenPicker { ViewMode = Windows.Storage.Pickers.PickerViewMode.List, SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
            picker.FileTypeFilter.Add(".p2k");
            picker.FileTypeFilter.Add(".bin");
            picker.FileTypeFilter.Add(".s19");
            InitializeWithWindow.Initialize(picker, WindowHandle);
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null and leaves the model untouched.
            if (file == null) return;
            try
            {
                // Looks for a sidecar binding with the same path and a ".dalvidex-machine" extension,
                // so "D:\roms\club.p2k" gives "D:\roms\club.dalvidex-machine". Without one, the
                // binding comes from the current `_machine`.
                string bindingPath = Path.ChangeExtension(file.Path, ".dalvidex-machine");
                MachineBinding? binding = File.Exists(bindingPath) ? MachineStore.ReadFile(bindingPath) : MachineBinding.From(_machine);
                string machinePath = MachineStore.PathFor(file.Path, binding);
                // The machine file is written before the style is added, so an IOException here
                // stops the import before the model changes.
                MachineStore.WriteFile(MachineStore.Bind(file.Path, binding), machinePath);
                _editModel.AddImportedLayoutStyle(file.Path, out LayoutStyle imported);
                // A null ImportedFrom becomes an empty string before both source checks.
                string importedFrom = imported.ImportedFrom ?? "";
                bool foreignMachine = SkinImportNotes.IsForeignMachine(importedFrom);
                bool unverifiedIdentity = SkinImportNotes.IsUnverifiedIdentity(importedFrom);
                refresh(imported.Id);
                // This default message describes the inferred evidence confidence and is replaced
                // below when the source is foreign or unverified.
                message.Text = "Imported cabinet skin from " + SkinImportNotes.InferConfidence(file.Path, machinePath).ToString().ToLowerInvariant() + " evidence: " + Path.GetFileName(file.Path);
                SetStatus("Added a cabinet style from the selected skin. Complete bindings before playing or exporting for a game.");
                // The manager is hidden before the notes prompt because a second ContentDialog
                // cannot open while it is showing; the manager does not reopen afterwards.
                if (foreignMachine)
                {
                    message.Text = "Imported cabinet skin from a different machine (" + importedFrom + "): " + Path.GetFileName(file.Path);
                    SetStatus("Added a cabinet style. The style came from a different machine - lift coin bindings before trusting it.");
                    dialog.Hide();
                    await PromptWriteReadMeCheckNotesAsync(file.Name, imported.Name);
                }
                else if (unverifiedIdentity)
                {
                    // An unverified source keeps the manager open and only changes the wording of
                    // the message and the status.
                    message.Text = "Imported cabinet skin from unverified evidence (" + importedFrom + "): " + Path.GetFileName(file.Path);
                    SetStatus("Added a cabinet style from unverified skin evidence; check the machine binding before trusting coin or identity details.");
                }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidDataException) { message.Text = ex.Message; }
        };
        // Reads the photo, asks for the cabinet and panel sizes, then adds a tailored style in one
        // Mutate step and offers re-check notes.
        fromImage.Click += async (_, _) =>
        {
            // The filter uses the "description|patterns" form, and a null path means the user
            // cancelled.
            string? imageName = await PickOpenPath("Image files (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp");
            if (imageName == null) return;
            try
            {
                PhotoPanel photo = PhotoPanelDetector.FromImageFile(imageName);
                // A Failed frame reading stops here, before any dialog is swapped or the model is
                // touched.
                if (photo.FrameConfidence == FrameConfidence.Failed)
                {
                    message.Text = "Could not read the cabinet photo: " + imageName;
                    SetStatus("The selected file does not look like a cabinet photo.");
                    return;
                }

                // Defaults are a 1200×900 cabinet and a 768×432 panel, each bounded to 16..4000.
                var width = new NumberBox { Header = "Cabinet width", Value = 1200, Minimum = 16, Maximum = 4000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
                var height = new NumberBox { Header = "Cabinet height", Value = 900, Minimum = 16, Maximum = 4000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
                var panelWidth = new NumberBox { Header = "PfMeterPanel width", Value = 768, Minimum = 16, Maximum = 4000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
                var panelHeight = new NumberBox { Header = "PfMeterPanel height", Value = 432, Minimum = 16, Maximum = 4000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
                // Only a Confirmed frame reports measured dimensions. Any other reading that
                // passed the Failed check says the sizes are a template choice and adds the
                // detector's reason.
                var explain = new TextBlock
                {
                    Text = photo.FrameConfidence == FrameConfidence.Confirmed
                        ? "The PfMeterPanel frame was measured from the photo: " + photo.FrameWidth + " × " + photo.FrameHeight + "."
                        : "The PfMeterPanel size below is an explicit template choice, not a measured size. " + photo.WhyThisFrameWasChosen,
                    TextWrapping = TextWrapping.Wrap,
                };
                var sizeDialog = new ContentDialog
                {
                    Title = "Add a photo skin",
                    Content = new StackPanel { Spacing = 10, Children = { explain, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { width, height } }, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { panelWidth, panelHeight } } } },
                    PrimaryButtonText = "Create", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootGrid.XamlRoot,
                };
                // Hides the manager first, since the size dialog cannot open alongside it.
                dialog.Hide();
                if (await sizeDialog.ShowAsync() != ContentDialogResult.Primary) return;

                // NumberBox values are doubles and the int casts truncate, so 1200.7 becomes 1200.
                var tailoring = CabinetTailor.FromPhoto(photo, (int)width.Value, (int)height.Value, (int)panelWidth.Value, (int)panelHeight.Value);
                // True only when the picked file ends in ".pfmeskin", compared without regard to
                // case.
                DalvidexEditModel.PreserveLayoutIdentityInAssets =
                    string.Equals(Path.GetExtension(imageName), ".pfmeskin", StringComparison.OrdinalIgnoreCase);
                // Groups the add, replace and optional pinning under one Mutate label; the lambda
                // returns the model's selected style id.
                Mutate("Add cabinet style from photo", () =>
                {
                    _editModel.AddImportedLayoutStyle(imageName, out LayoutStyle skinStyle);
                    // The with-expression builds a copy of the imported style carrying the
                    // tailored geometry and display strategy, and that copy replaces the stored
                    // style.
                    _editModel.ReplaceLayoutStyle(skinStyle with
                    {
                        Geometry = tailoring.Geometry,
                        DisplayStrategy = tailoring.DisplayStrategy,
                    });
                    skinStyle = skinStyle with
                    {
                        BackgroundRebaseGeometry = tailoring.Geometry,
                        DisplayStrategy = tailoring.DisplayStrategy,
                    };
                    // A null result from ClassifyReelStrip skips reel pinning and the machine
                    // style override.
                    var slot = DalvidexEditModel.ClassifyReelStrip((int)width.Value, (int)height.Value, photo.TopExclusion, out _);
                    if (slot.HasValue)
                    {
                        // Pins the reel layout for this style's id at the chosen cabinet size,
                        // then applies the override for the cabinet-skin style id.
                        _editModel.PinCabinetSkinReelLayout(skinStyle.Id, (int)width.Value, (int)height.Value);
                        _editModel.ApplyMachineStyleOverride(LayoutStyle.CabinetSkinId);
                    }
                    return _editModel.SelectedLayoutStyleId;
                });
                message.Text = CabinetTailor.StyleDescription(tailoring);
                SetStatus(CabinetTailor.StyleStatus(tailoring));
                // Runs after the model change, so declining or failing to write notes never undoes
                // the new style.
                await PromptWriteReadMeCheckNotesAsync(Path.GetFileName(imageName), null);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidDataException)
            {
                message.Text = ex.Message;
            }
        };

        // Fills the list before the manager is shown; the await ends on Done or when a handler
        // hides the dialog.
        refresh(null);
        await dialog.ShowAsync();
    }
    /// <summary>
    /// Treats the value as UTC by giving it a zero offset, then formats it in local time as
    /// yyyy-MM-dd HH:mm:ss.
    /// </summary>
    private static string LocalStamp(DateTime utc) => $"{new DateTimeOffset(utc, TimeSpan.Zero).ToLocalTime():yyyy-MM-dd HH:mm:ss}";
    /// <summary>
    /// The launch log and the WebView2 runtime check run before InitializeComponent; everything
    /// after that relies on the XAML-created controls.
    /// </summary>
    public MainWindow()
    {
        GpuDiagnosticLogger.WriteLaunch(UsesIntegratedGraphics ? "integrated graphics requested" : "graphics not overridden");
        CheckWebView2Runtime();
        InitializeComponent();
        // The emulator size is built from the character length of the template XML.
        size = new EmulatorSize(SpecializedEmulatorTemplate.Xml.Length);
        OutputPreview.XamlRoot = RootGrid.XamlRoot;
        ConfigureDisplayControl(OutputPreview);
        LoadRoms();
        // Not awaited. If RootGrid has no XamlRoot yet, the call returns early without marking
        // recovery as offered.
        _ = OfferRecoverUnsavedAdjustmentAsync();

        // Keys are marked handled only when the window helper reports it used them, so other keys
        // continue to normal routing.
        RootGrid.KeyDown += (_, e) =>
        {
            if (HandleWindowKeyDown(e)) e.Handled = true;
        };
        RootGrid.KeyUp += (_, e) =>
        {
            if (HandleWindowKeyUp(e)) e.Handled = true;
        };
        RootGrid.AllowDrop = true;
        // Only external file drags get the Copy cursor and caption; other drags are left
        // unhandled.
        RootGrid.DragOver += (_, e) =>
        {
            if (!IsExternalFileDrag(e)) return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Open DALVIDEX layout or S19 ROM";
            e.DragUIOverride.IsGlyphVisible = true;
            e.DragUIOverride.IsCaptionVisible = true;
            e.Handled = true;
        };
        RootGrid.Drop += async (_, e) =>
        {
            if (!IsExternalFileDrag(e)) return;
            e.Handled = true;
            string? path = null;
            bool readFailed = false;
            // The deferral keeps the drop data readable across the await and is always completed
            // in finally.
            var deferral = e.GetDeferral();
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Takes the first dropped StorageFile and skips folders; a drop with no files
                // leaves path null.
                path = items.OfType<Windows.Storage.StorageFile>().Select(file => file.Path).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // The flag stops the generic hint below from replacing this error status.
                readFailed = true;
                SetStatus("The dropped file could not be read: " + ex.Message);
            }
            finally
            {
                deferral.Complete();
            }
            if (path == null)
            { if (!readFailed) SetStatus("Drop a layout or a ROM file."); return; }
            string name = Path.GetFileName(path);
            // Only names ending in ".dalvidex" or ".s19" open, ignoring case: "Club.DALVIDEX" opens, while
            // "rom.bin" gets the hint.
            if (name.EndsWith(".dalvidex", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(".s19", StringComparison.OrdinalIgnoreCase))
                OpenPath(path);
            else
                SetStatus("Drop a layout or a ROM file.");
        };
    }
}
