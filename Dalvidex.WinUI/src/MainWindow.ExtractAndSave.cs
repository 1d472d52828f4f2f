/*
 * Cuts lamp, button and artwork sprites out of the layout's backdrop photo, serves the canvas and
 * element context menus, and saves, reverts and creates layouts for the editor, with a format
 * painter. Extraction is a mode: BeginExtract or BeginPendingExtract sets _extracting, and the
 * dragged box reaches ExtractAsync. ExtractAsync either hands the box to a PendingExtract callback
 * or builds a new element through CropAsync. Every crop reads its photo through
 * TryGetBackdropSources, lands in the shared _layoutAssets and keeps a PhotoAnchor in the photo's
 * own pixels. All saves go through WriteBundle, which prunes assets, writes the file and resets
 * the edit model to what was written, and for Save As also rebinds the machine to the new file.
 * Context-menu items capture the model and element ids when the menu opens and check them again on
 * click.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Core.Audio;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Controls;
using Dalvidex.WinUI.Rendering;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Dalvidex.WinUI
{
    /// <summary>
    /// The shell for the new desktop app: a resizable cabinet window whose
    /// emulated screen always carries the machine's own aspect, with credit
    /// controls wherever the layout puts them in the artwork.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// One state of the backdrop to cut from: a label for status messages, the encoded photo
        /// bytes, and the canvas rectangle and fit the photo is drawn with. The lit source is the
        /// dark one with only Label and Bytes replaced, so both states share one placement and the
        /// same box maps to the same region of each.
        /// </summary>
        private sealed record ExtractSource(
            string Label,
            byte[] Bytes,
            double X,
            double Y,
            double Width,
            double Height,
            ImageFit Fit
        );

        /// <summary>
        /// Which element type ExtractNewElementAsync builds from a fresh crop. In Create, Name and
        /// NextStep any value other than Lamp or Button falls to the Image branch.
        /// </summary>
        private enum ExtractedKind
        {
            Image,
            Lamp,
            Button,
            Tile,
        }

        /// <summary>
        /// Menu for a right-click on empty canvas. The model is captured now so that each item can
        /// check on click that the same layout is still being edited. Paste is greyed out while
        /// _clipboard is empty.
        /// </summary>
        private void ShowCanvasContextMenu(FrameworkElement target, Windows.Foundation.Point position)
        {
            LayoutEditModel? model = _editModel;
            if (model is null)
                return;

            MenuFlyout menu = new()
            {
                Items =
                {
                    CanvasContextItem("Paste", _clipboard.Count > 0, model, PasteClipboard),
                    CanvasContextItem("Select All", true, model, SelectAll),
                },
            };
            // The flyout opens at the pointer position, given relative to target, rather than at
            // the target's default anchor.
            menu.ShowAt(
                target,
                new FlyoutShowOptions { Position = position }
            );
        }

        /// <summary>Locks or releases every selected graphic, as a single undo step.</summary>
        private void SetSelectionLock(bool locked)
        {
            // Without a model there is nothing to lock, and no status is set.
            if (_editModel is null)
                return;

            // The selection is read once, so the same records drive the replacements, the commit
            // and the count in the message.
            var selection = SelectionRecords();
            foreach ((string _, LayoutElement element) in selection)
                _editModel.Replace(_editModel.WithLock(element, locked));

            // The commit runs once, after every Replace, and that is how the whole batch becomes a
            // single undo step. Committing inside the loop would give one step per element.
            CommitElementChange(selection);
            SetStatus(locked ? $"Locked {Describe(selection.Count)}." : $"Unlocked {Describe(selection.Count)}.");
        }

        /// <summary>A context-menu command over the selection it was opened for.</summary>
        private MenuFlyoutItem SelectionContextItem(
            string text,
            bool enabled,
            LayoutEditModel model,
            IReadOnlyList<string> elementIds,
            Action invoke
        )
        {
            MenuFlyoutItem item = new() { Text = text };
            item.IsEnabled = enabled;
            item.Click += (_, _) =>
            {
                // Besides the general check, the click is dropped unless the current selection is
                // exactly the set the menu was opened for: the same count, with every id still
                // selected. Example: the menu was opened over A and B, then the user selected only
                // A; the counts 1 and 2 differ, so nothing runs.
                if (!CanInvokeContext(model, elementIds) || _selected.Count != elementIds.Count
                    || elementIds.Any(id => !_selected.Contains(id)))
                    return;
                invoke();
            };
            return item;
        }

        /// <summary>
        /// Command bound to one element. On click it runs only if edit mode is on, the model is the
        /// same object and that element still exists, whatever is selected at that moment.
        /// </summary>
        private MenuFlyoutItem ElementContextItem(
            string text,
            bool enabled,
            LayoutEditModel model,
            string elementId,
            Action invoke
        )
        {
            MenuFlyoutItem item = new() { Text = text };
            item.IsEnabled = enabled;
            item.Click += (_, _) =>
            {
                if (CanInvokeContext(model, [elementId]))
                    invoke();
            };
            return item;
        }

        /// <summary>
        /// Canvas command with no element ids, so on click only edit mode and the model's identity
        /// are checked; All over an empty list is always true.
        /// </summary>
        private MenuFlyoutItem CanvasContextItem(string text, bool enabled, LayoutEditModel model, Action invoke)
        {
            MenuFlyoutItem item = new() { Text = text };
            item.IsEnabled = enabled;
            item.Click += (_, _) =>
            {
                if (CanInvokeContext(model, Array.Empty<string>()))
                    invoke();
            };
            return item;
        }

        /// <summary>A flyout picked from after the layout has changed under it does nothing.</summary>
        private bool CanInvokeContext(LayoutEditModel model, IReadOnlyList<string> elementIds) =>
            _editMode
            && ReferenceEquals(_editModel, model)
            && elementIds.All(id => model.Find(id) is not null);

        /// <summary>
        /// The three extract commands differ only in the kind recorded for ExtractNewElementAsync.
        /// </summary>
        private void OnExtractImageClick(object sender, RoutedEventArgs e) =>
            BeginExtract(ExtractedKind.Image);

        private void OnExtractLampClick(object sender, RoutedEventArgs e) =>
            BeginExtract(ExtractedKind.Lamp);

        private void OnExtractButtonClick(object sender, RoutedEventArgs e) =>
            BeginExtract(ExtractedKind.Button);

        /// <summary>
        /// Enters extraction mode for a new element. The drag that ends it arrives in ExtractAsync,
        /// and CancelExtract leaves it.
        /// </summary>
        private void BeginExtract(ExtractedKind kind)
        {
            /// The crop comes out of a photograph, so there has to be one to cut from.
            if (_editModel is null || !CanAnchorToPhoto())
            {
                SetStatus(NoBackdropHere());
                return;
            }

            // Any pending request from BeginPendingExtract is dropped, so the next box builds a
            // new element rather than filling a slot that someone else asked for.
            _extracting = true;
            _pendingExtract = null;
            _extractKind = kind;
            // ExtractNewElementAsync later takes its board from SelectedElementId and its stacking
            // position from AboveSelection, and both read the selection cleared here.
            ClearSelection();
            SetStatus($"Drag a box round the {Name(kind)} on the photo. Escape cancels.");
        }

        /// <summary>
        /// Same gate as BeginExtract, but the box goes to pending.Complete instead of making a new
        /// element. _extractKind and the selection are left alone, because the callback decides
        /// what the crop becomes.
        /// </summary>
        private void BeginPendingExtract(PendingExtract pending)
        {
            if (_editModel is null || !CanAnchorToPhoto())
            {
                SetStatus(NoBackdropHere());
                return;
            }

            _extracting = true;
            _pendingExtract = pending;
            SetStatus($"Drag a box round the {pending.What} on the photo. Escape cancels.");
        }

        /// <summary>
        /// Says why extraction cannot run here, and what would let it run. A layout with a
        /// photograph somewhere earned the longer answer, because then the fix is not to
        /// make a backdrop but to work on the board the photograph is on.
        /// </summary>
        private string NoBackdropHere()
        {
            // The longer message needs all three conditions: a linked cabinet, an open model, and
            // a backdrop somewhere with a non-empty image path. It names the working board through
            // BoardLabel.
            if (IsLinkedCabinet() && _editModel is not null && _editModel.Elements.Any(element =>
                    element is BackgroundElement { Image.Length: > 0 }))
                return BoardLabel(WorkingBoard())
                    + " has no backdrop photo of its own. Give it one, or work on the machine that"
                    + " carries the photo.";

            return "There is no backdrop photo to cut a sprite out of.";
        }

        /// <summary>
        /// Returns whether extraction was running, so a caller can tell whether anything was
        /// cancelled. When nothing was running, the status is left untouched.
        /// </summary>
        private bool CancelExtract()
        {
            if (!_extracting)
                return false;

            _extracting = false;
            _pendingExtract = null;
            SetStatus("Extract cancelled.");
            return true;
        }

        /// <summary>
        /// The mode and any pending request are cleared before anything else. A box that is too
        /// small, or a crop that fails, therefore still leaves the editor out of extraction mode.
        /// </summary>
        private Task ExtractAsync(ElementBounds box)
        {
            _extracting = false;
            PendingExtract? pending = _pendingExtract;
            _pendingExtract = null;

            // Boxes under 4 canvas units on either side are rejected before any photo is decoded.
            // For example, a 3 x 50 drag from a stray click is refused here.
            if (box.Width < 4.0 || box.Height < 4.0)
            {
                SetStatus("That box is too small to cut anything out of.");
                return Task.CompletedTask;
            }

            /// A pending crop hands its region back to whoever asked for it.
            if (pending is not null)
                return pending.Complete(box);

            return ExtractNewElementAsync(box);
        }

        /// <summary>
        /// Reads both states of the backdrop on the given board: the photo's bytes and where
        /// the photo lies on the canvas. A backdrop that carries no lit photograph leaves
        /// <paramref name="lit"/> null.
        /// </summary>
        private bool TryGetBackdropSources(int board, out ExtractSource? dark, out ExtractSource? lit)
        {
            // Both out values start as null, so every false return leaves them null.
            dark = null;
            lit = null;
            if (_editModel is null)
                return false;

            /// Only backdrops whose photo can actually be read count: the one on this board, or
            /// failing that the only one there is.
            List<BackgroundElement> backdrops = _editModel
                .Elements.OfType<BackgroundElement>()
                .Where(backdrop =>
                    backdrop.Image is { Length: > 0 } image && _layoutAssets.ContainsKey(image)
                )
                .ToList();
            // A backdrop on the requested board wins; otherwise a lone readable backdrop serves
            // any board. With readable backdrops on boards 1 and 2, a request for board 3 gets
            // neither, and the method returns false.
            BackgroundElement? backdrop =
                backdrops.FirstOrDefault(backdrop => backdrop.Board == board)
                ?? (backdrops.Count == 1 ? backdrops[0] : null);
            if (backdrop?.Image is not { Length: > 0 } image || !_layoutAssets.TryGetValue(image, out byte[]? bytes))
                return false;

            // The dark state takes the backdrop's own canvas placement and fit, which CropAsync
            // needs to map canvas units back to photo pixels.
            dark = new ExtractSource(
                "the backdrop photo",
                bytes,
                backdrop.X,
                backdrop.Y,
                backdrop.Width,
                backdrop.Height,
                backdrop.Fit
            );

            // The lit photo counts only when its asset is present. A lit path with no stored asset
            // leaves lit null, while the method still returns true with the dark source.
            if (
                backdrop.LitImage is { Length: > 0 } litImage
                && _layoutAssets.TryGetValue(litImage, out byte[]? litBytes)
            )
                lit = dark with { Label = "the lit photo", Bytes = litBytes };

            return true;
        }

        /// <summary>The backdrop the board being worked on extracts out of.</summary>
        private bool TryGetBackdropSources(out ExtractSource? dark, out ExtractSource? lit) =>
            TryGetBackdropSources(WorkingBoard(), out dark, out lit);

        /// <summary>
        /// Whether cutting a sprite from the backdrop can also produce its lit state. The photo
        /// pickers use it to say in advance which slots can actually be filled.
        /// </summary>
        private bool HasLitBackdrop(int board) =>
            TryGetBackdropSources(board, out _, out ExtractSource? lit) && lit is not null;

        /// <summary>
        /// Checks the working board, which is also the board ExtractNewElementAsync crops from.
        /// </summary>
        private bool HasLitBackdrop() => HasLitBackdrop(WorkingBoard());

        /// <summary>
        /// Cuts one state's region out of its source photo, in the source's own pixels, and
        /// adds it to the layout's assets. Returns the asset path and the anchor: the crop's
        /// rectangle in the photo's own pixels.
        /// </summary>
        private async Task<(string? Path, PhotoAnchor? Anchor)> CropAsync(
            ExtractSource source,
            ElementBounds box
        )
        {
            // ImageDimensions.Read gives the photo's natural size in pixels, and anything other
            // than an int pair means the bytes could not be read. The mapping below cannot run
            // without that size.
            if (
                Dalvidex.Layout.ImageDimensions.Read(source.Bytes) is not (int naturalWidth, int naturalHeight)
            )
            {
                SetStatus($"{Sentence(source.Label)} could not be read to cut from.");
                return (null, null);
            }

            /// The crop is computed in the source photo's own pixels.
            (int cropX, int cropY, int cropWidth, int cropHeight) =
                BitmapCropMapping.ToPixelRect(
                    box.X,
                    box.Y,
                    box.Width,
                    box.Height,
                    source.X,
                    source.Y,
                    source.Width,
                    source.Height,
                    source.Fit,
                    naturalWidth,
                    naturalHeight
                );

            // A box that maps to no pixels of the photo comes back with zero or negative size. The
            // method stops here, before anything is encoded.
            if (cropWidth <= 0 || cropHeight <= 0)
            {
                SetStatus($"That box lies outside {source.Label}.");
                return (null, null);
            }

            byte[] sprite;
            try
            {
                // The rectangle is cast to uint for BitmapBounds; the check above guarantees that
                // the width and height are positive.
                sprite = await BitmapCrop.CropToPngAsync(
                    source.Bytes,
                    new BitmapBounds
                    {
                        X = (uint)cropX,
                        Y = (uint)cropY,
                        Width = (uint)cropWidth,
                        Height = (uint)cropHeight,
                    }
                );
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure to decode or encode, other than running out of memory, becomes a
                // status message and a (null, null) result. Every caller treats that result as a
                // signal to stop.
                SetStatus($"The region could not be cut out: {ex.Message}");
                return (null, null);
            }

            // AssetStore wraps the shared _layoutAssets, so the sprite joins the assets saved with
            // the layout. The path it returns is what the element will reference, and callers
            // check it for null.
            string? path = new AssetStore(_layoutAssets).Add(sprite, "sprite.png");
            // The anchor records the crop in photo pixels, independent of where the photo sits on
            // the canvas.
            PhotoAnchor anchor = new()
            {
                X = cropX,
                Y = cropY,
                Width = cropWidth,
                Height = cropHeight,
            };

            return (path, anchor);
        }

        /// <summary>
        /// Builds a new element from the box. It crops the dark photo, then the lit one when the
        /// backdrop has one, adds the element above the selection as a named change, and selects
        /// it.
        /// </summary>
        private async Task ExtractNewElementAsync(ElementBounds box)
        {
            if (_editModel is null)
                return;

            // The kind is copied before the awaits below, so a BeginExtract that runs during the
            // crop cannot change what this drag produces.
            ExtractedKind kind = _extractKind;

            if (!TryGetBackdropSources(out ExtractSource? dark, out ExtractSource? lit) || dark is null)
            {
                SetStatus("There is no backdrop photo to cut the sprite out of.");
                return;
            }

            (string? darkPath, PhotoAnchor? anchor) = await CropAsync(dark, box);
            // CropAsync has already set a status when it failed, so this returns without one.
            if (darkPath is null || anchor is null)
                return;

            string? litPath = null;
            if (lit is { } litSource)
            {
                /// The same frame, as the same region of the other state's own photo.
                (string? litCrop, PhotoAnchor? litAnchor) = await CropAsync(litSource, box);
                // A failed lit crop abandons the whole element. The dark crop already added to the
                // assets stays there until a save prunes unused images.
                if (litCrop is null)
                {
                    SetStatus("The lit sprite could not be cut out, so no sprite was added.");
                    return;
                }

                litPath = litCrop;

                /// Both states should map back to the same canvas rectangle.
                if (!(CropReconstruction.MaximumCanvasDeviation(box, anchor, litAnchor) <= 1e-6))
                    Trace.WriteLine(
                        $"Dalvidex: the two states of an extracted sprite reconstruct to "
                            + $"different canvas rectangles ({CropReconstruction.Describe(box, anchor)}; "
                            + $"{CropReconstruction.Describe(box, litAnchor)})."
                    );
            }

            // The board is read from SelectedElementId at this point, while the photo came from
            // WorkingBoard() above.
            int board = BoardOf(SelectedElementId);
            LayoutElement element = Create(kind, darkPath, litPath, box, anchor, board);
            // ModifyAs runs the Add as a change made by this window under the element's name, and
            // AboveSelection supplies its stacking position.
            _editModel.ModifyAs(
                this,
                element.Name,
                () => _editModel.Add(element, AboveSelection())
            );

            // The artwork gains the new sprites and the canvas is redrawn, then the element list,
            // the selection and the dirty flag follow the model change; from here on the layout
            // counts as unsaved.
            RefreshLayoutArtwork();
            RenderWorkingLayout();
            RebuildElementList();
            SelectOnly(element.Id);
            MarkDirty();

            // The message says whether a lit crop came too, and ends with the next step for this
            // kind from NextStep.
            SetStatus(
                lit is null
                    ? $"Added {Name(kind)} from {dark.Label}. {NextStep(kind)}"
                    : $"Added {Name(kind)}, dark and lit from {dark.Label} and {lit.Label}. {NextStep(kind)}"
            );
        }

        /// <summary>
        /// Converts the tuple from ExtractRegions.WellPlaced into the ElementBounds that CropAsync
        /// takes.
        /// </summary>
        private static ElementBounds Placed((double X, double Y, double Width, double Height) box) =>
            new(box.X, box.Y, box.Width, box.Height);

        /// <summary>
        /// Builds the element for the kind with a fresh id, the box as its canvas rectangle and the
        /// anchor that pins it to the photo. Artwork takes only the dark crop and ignores litPath.
        /// </summary>
        private static LayoutElement Create(
            ExtractedKind kind,
            string darkPath,
            string? litPath,
            ElementBounds box,
            PhotoAnchor anchor,
            int board
        )
        {
            switch (kind)
            {
                case ExtractedKind.Lamp:
                    // Lamp is left empty for the user to choose in the properties dock, as
                    // NextStep says. Bloom example: a 40 x 20 box gives a minimum side of 20, half
                    // of that is 10, and 10 lies within 6 to 32. A 100 x 100 box gives 50, clamped
                    // to 32. An 8 x 8 box gives 4, raised to 6.
                    LampElement lamp = new()
                    {
                        Id = ElementId.New(),
                        Name = "Extracted lamp",
                        Lamp = "",
                        Image = darkPath,
                        LitImage = litPath,
                        X = box.X,
                        Y = box.Y,
                        Width = box.Width,
                        Height = box.Height,
                        Board = board,
                        /// With a lit crop to show, the lamp needs no bloom; without one, a
                        /// bloom sized to the lamp is what lights it.
                        BloomRadius = litPath is not null
                            ? null
                            : Math.Clamp(Math.Min(box.Width, box.Height) / 2.0, 6.0, 32.0),
                        PhotoAnchor = anchor,
                    };
                    return lamp;

                case ExtractedKind.Button:
                    // Input is left empty, to be bound to a switch in the properties dock.
                    ButtonElement button = new()
                    {
                        Id = ElementId.New(),
                        Name = "Extracted button",
                        Input = "",
                        Image = darkPath,
                        LitImage = litPath,
                        X = box.X,
                        Y = box.Y,
                        Width = box.Width,
                        Height = box.Height,
                        Board = board,
                        PhotoAnchor = anchor,
                    };
                    return button;

                default:
                    // Artwork has no lit state and no binding: it is the dark crop pinned to the
                    // photo.
                    StaticImageElement image = new()
                    {
                        Id = ElementId.New(),
                        Name = "Extracted artwork",
                        Image = darkPath,
                        X = box.X,
                        Y = box.Y,
                        Width = box.Width,
                        Height = box.Height,
                        Board = board,
                        PhotoAnchor = anchor,
                    };
                    return image;
            }
        }

        /// <summary>
        /// Offers, in the properties dock, to cut the element's artwork out of the backdrop photo.
        /// </summary>
        private void AddExtractRow(
            string id,
            Func<LayoutElement, ExtractSlots, string?, LayoutElement> apply
        )
        {
            // The row is shown only when the element's own board can anchor to the photo. The
            // apply delegate receives an element, a single slot (Dark or Lit) and an asset path,
            // and returns the element with that slot set; ReExtractElementAsync calls it once per
            // slot.
            int board = BoardOf(id);
            if (!CanAnchorToPhoto(board))
                return;

            /// The flyout is built when it opens, so its entries follow the backdrop as it is then.
            MenuFlyout flyout = new();
            DropDownButton dropDown = new()
            {
                Content = "Cut from the photo",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Flyout = flyout,
            };
            flyout.Opening += (_, _) => PopulateExtractFlyout(flyout, id, apply);

            AddControlRow("Artwork from the photo", dropDown);
            // Unlike the flyout, the caption is chosen when the row is built, so it does not
            // change if a lit photo is set while the row is showing.
            AddCaption(
                HasLitBackdrop(board)
                    ? "Both states come out of the same rectangle of the two photos, so the pair registers exactly."
                    : "Set a lit photo on the backdrop to cut lit sprites as well as dark ones."
            );
        }

        private void PopulateExtractFlyout(
            MenuFlyout flyout,
            string id,
            Func<LayoutElement, ExtractSlots, string?, LayoutElement> apply
        )
        {
            // Cleared first, because Opening fires on every open and the items would otherwise
            // pile up.
            flyout.Items.Clear();
            bool lit = HasLitBackdrop(BoardOf(id));

            // Each entry is a sub-menu from ExtractMenuScope: cut under the element's own
            // rectangle, or draw a box on the photo first.
            void Add(ExtractSlots slots, string text, bool enabled) =>
                new ExtractMenuScope { owner = this, id = id, apply = apply, flyout = flyout }.AddSlotMenu(slots, text, enabled);

            // Both and Lit need the lit photo, so they are disabled without one; Dark is always
            // offered.
            Add(ExtractSlots.Both, "Both states", lit);
            Add(ExtractSlots.Dark, "Dark only", true);
            Add(ExtractSlots.Lit, "Lit only", lit);

            if (!lit)
            {
                flyout.Items.Add(new MenuFlyoutSeparator());
                MenuFlyoutItem note = new() { Text = "No lit photo is set on the backdrop", IsEnabled = false };
                flyout.Items.Add(note);
            }
        }

        /// <summary>
        /// Cuts <paramref name="slots"/> of this element out of the photo, over the element's own
        /// rectangle unless a box is given, and lands the crops in those slots of the element as
        /// it is at that moment.
        /// </summary>
        private async Task FillSlotsAsync(
            string id,
            ExtractSlots slots,
            Func<LayoutElement, ExtractSlots, string?, LayoutElement> apply,
            ElementBounds? box
        )
        {
            // The element is looked up by id when the command fires, so edits made since the menu
            // opened are kept, and a deleted element ends the call.
            if (_editModel?.Find(id) is not { } element)
                return;

            // The sources come from the element's own board, not from the working board.
            int board = BoardOf(id);
            if (!TryGetBackdropSources(board, out ExtractSource? dark, out ExtractSource? lit) || dark is null)
            {
                SetStatus("There is no backdrop photo to cut the sprite out of.");
                return;
            }

            // With no box given, the element's rectangle is rounded by its edges rather than its
            // size, then adjusted by WellPlaced against the photo's canvas size. Example: X 10.4
            // and Width 20.3 give left 10 and right round(30.7) = 31, so the width is 21.
            if (box is not { } chosen)
            {
                int left = (int)Math.Round(element.X);
                int top = (int)Math.Round(element.Y);
                chosen = Placed(ExtractRegions.WellPlaced(
                    left,
                    top,
                    (int)Math.Round(element.X + element.Width) - left,
                    (int)Math.Round(element.Y + element.Height) - top,
                    dark.Width,
                    dark.Height
                ));
            }

            string? darkPath = null;
            string? litPath = null;
            // The dark state is cut for Dark and Both. A failed crop returns with the status
            // CropAsync set, and the element itself is not changed.
            if (slots != ExtractSlots.Lit)
            {
                if ((await CropAsync(dark, chosen)).Path is not { } crop)
                    return;
                darkPath = crop;
            }
            // The lit state is cut for Lit and Both. With no lit photo, the method returns
            // quietly.
            if (slots != ExtractSlots.Dark)
            {
                /// A lit crop needs the lit photo, which a backdrop does not have to carry.
                if (lit is not { } litSource)
                    return;
                // In Both, a failed lit crop here leaves the element untouched even though the
                // dark crop succeeded.
                if ((await CropAsync(litSource, chosen)).Path is not { } crop)
                    return;
                litPath = crop;
            }

            // apply is chained once per filled slot, so Both yields one element with both slots
            // set and a single Commit.
            LayoutElement changed = element;
            if (darkPath is not null)
                changed = apply(changed, ExtractSlots.Dark, darkPath);
            if (litPath is not null)
                changed = apply(changed, ExtractSlots.Lit, litPath);
            // The canvas is re-rendered as well as the list, because the element's images have
            // changed.
            _editModel.Commit(this, changed);
            RebuildElementList();
            RenderWorkingLayout();
            MarkDirty();
            // Sentence capitalises the phrase, so Both reports "Both states cut from the photo."
            SetStatus($"{Sentence(Describe(slots))} cut from the photo.");
        }

        /// <summary>
        /// Any value other than Both or Lit reads as the dark state.
        /// </summary>
        private static string Describe(ExtractSlots slots) =>
            slots switch
            {
                ExtractSlots.Both => "both states",
                ExtractSlots.Lit => "the lit state",
                _ => "the dark state",
            };

        private static string Name(ExtractedKind kind) =>
            kind switch
            {
                ExtractedKind.Lamp => "lamp",
                ExtractedKind.Button => "button",
                _ => "artwork",
            };

        private static string NextStep(ExtractedKind kind) =>
            kind switch
            {
                ExtractedKind.Lamp => "Choose which lamp lights it in the properties dock.",
                ExtractedKind.Button => "Choose which switch it closes in the properties dock.",
                _ => "It is pinned to the photo, so it follows the backdrop from here.",
            };

        /// <summary>
        /// Upper-cases only the first character. The empty-string guard is needed because text[0]
        /// would throw on an empty string.
        /// </summary>
        private static string Sentence(string text) =>
            text.Length == 0
                ? text
                : char.ToUpperInvariant(text[0]) + text[1..];
        /// <summary>
        /// Save and New Layout run directly; Save As and Revert are started without being awaited,
        /// and their handlers return at once.
        /// </summary>
        private void OnMenuFileSave(object sender, RoutedEventArgs e) => SaveLayout();

        private void OnMenuFileSaveAs(object sender, RoutedEventArgs e) => _ = SaveLayoutAsAsync();

        private void OnMenuFileRevert(object sender, RoutedEventArgs e) => _ = RevertLayoutAsync();

        private void OnMenuFileNewLayout(object sender, RoutedEventArgs e) => NewLayout();

        /// <summary>
        /// Returns PromptToSaveAsync's answer, and NewLayout goes on only when that answer is true.
        /// </summary>
        private async Task<bool> MayReplaceLayoutAsync() =>
            await PromptToSaveAsync(
                "Save the layout first?",
                "Starting a new layout replaces the cabinet's face, and this one has changes that "
                    + "have never been saved."
            );

        /// <summary>
        /// Writes over the current file when there is one. A layout that has never been saved, or
        /// one that shipped with the app, is sent to Save As instead.
        /// </summary>
        private void SaveLayout()
        {
            if (_editModel is null)
            {
                SetStatus("There is no layout open to save.");
                return;
            }

            if (_layoutPath is null)
            {
                _ = SaveLayoutAsAsync();
                return;
            }

            if (LayoutsLocation.IsDeployedShippedPath(_layoutPath))
            {
                /// A shipped layout can be edited in place, but keeping the result means Save As:
                /// a change kept in the app's own folder would be lost at the next update.
                SetStatus(
                    "This layout shipped with DALVIDEX, so it is saved as a copy of your own: a "
                        + "change kept in the app's folder would be lost at the next update."
                );
                _ = SaveLayoutAsAsync();
                return;
            }

            // rebindMachine is false because the file keeps its manifest id, so the machine stays
            // bound as it was.
            WriteBundle(_editModel.ToManifest(), _layoutPath, rebindMachine: false);
        }

        private Task SaveLayoutAsAsync()
        {
            if (_editModel is null)
            {
                SetStatus("There is no layout open to save.");
                return Task.CompletedTask;
            }

            // The suggested name is the layout name with invalid file-name characters replaced by
            // dashes. For example, "Deck: 2" becomes "Deck- 2.dalvidex".
            string suggested = Sanitise(_editModel.Name) + ".dalvidex";
            // The dialog opens in the layouts folder resolved from settings and returns null when
            // cancelled.
            string? path = FileDialog.PickSaveFile(
                WindowHandle,
                LayoutsLocation.Resolve(_settings),
                suggested,
                new (string, string)[] { ("Cabinet layout (*.dalvidex)", "*.dalvidex") },
                "dalvidex",
                "Save the cabinet layout"
            );

            if (path is null)
                return Task.CompletedTask;

            /// Each file is its own layout on disk. After a save to a new path, the old
            /// embedded id would collide with the source layout's.
            LayoutManifest manifest = _editModel.ToManifest() with
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = Path.GetFileNameWithoutExtension(path),
            };
            // rebindMachine is true because the new file is a separate cabinet, so the machine is
            // moved onto it once the file is written.
            WriteBundle(manifest, path, rebindMachine: true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Throws away everything since the layout last reached disk, after asking about it.
        /// Without a file there is nothing to go back to.
        /// </summary>
        private async Task RevertLayoutAsync()
        {
            // A null path and an empty path both count as never saved.
            if (_layoutPath is not { Length: > 0 } path)
            {
                SetStatus("This layout has never been saved, so there is nothing to go back to.");
                return;
            }

            // A false answer from the prompt leaves everything as it was.
            if (!await PromptToSaveAsync(
                    "Discard your changes?",
                    $"{_editModel?.Name ?? "The layout"} will be read back from {Path.GetFileName(path)}, "
                        + "and anything changed since it was saved is lost."
                ))
                return;

            try
            {
                // The manifest and its assets are read back from the file, and the artwork is
                // unpacked from those assets as on any other open.
                LayoutBundle clean = LayoutBundleReader.ReadFile(path);
                // The path is passed through, so the reverted layout stays bound to its file.
                AdoptLayout(clean.Manifest, clean.Assets, UnpackArtwork(clean), path);
                SetStatus($"Reverted to {Path.GetFileName(path)}.");
            }
            catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or IOException)
            {
                // Only these three exception types are caught; any other exception propagates out
                // of the task.
                SetStatus($"{Path.GetFileName(path)} could not be read, so nothing was discarded: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs an open machine with a ROM path, because the new manifest binds that ROM. It asks
        /// about unsaved changes before showing the size dialog.
        /// </summary>
        private async void NewLayout()
        {
            if (!_machineOpen || _host.Profile.RomPath.Length == 0)
            {
                SetStatus("There is no machine running to build a layout for.");
                return;
            }

            if (!await MayReplaceLayoutAsync())
                return;

            // The dialog result must supply a width, a height and a scaffold flag, none of them
            // null. A cancelled dialog returns without changing anything.
            if (await ShowNewLayoutDialogAsync() is not ({ } width, { } height, { } scaffold))
                return;

            string outcome = "A new layout, not yet saved. Save it to give this cabinet its own memory.";
            IReadOnlyList<LayoutElement> elements;
            if (scaffold)
            {
                // A false mapped means no record exists for this program, so the scaffold has only
                // buttons and coin slots, and the status says so.
                elements = BuildScaffoldElements(width, height, out bool mapped);
                if (!mapped)
                    outcome =
                        "A new layout, not yet saved. This program has no record, so the scaffold carries the cabinet's buttons and coin slots only.";
            }
            else
            {
                // Without a scaffold, the layout gets a cabinet-coloured surface over the whole
                // canvas and a readout up to 700 wide, centred, 60 from the top. On a 1200-wide
                // canvas the readout's X is (1200 - 700) / 2 = 250; on a 500-wide canvas it fills
                // the width at X 0.
                elements =
                [
                    new BackgroundElement
                    {
                        Id = ElementId.New(),
                        Name = "Cabinet surface",
                        Colour = "CabinetPanelBrush",
                        Width = width,
                        Height = height,
                    },
                    new VfdDisplayElement
                    {
                        Id = ElementId.New(),
                        Name = "Readout",
                        X = (width - Math.Min(700, width)) / 2,
                        Y = 60,
                        Width = Math.Min(700, width),
                        Height = 70,
                    },
                ];
            }

            /// The current layout's ROM reference carries over when there is one.
            IReadOnlyList<RomBinding> roms =
                _editModel?.ToManifest().Roms is { Count: > 0 } existing
                    ? existing
                    : [new RomBinding { Role = RomRole.Program, Path = RomReference(_host.Profile.RomPath), Sha256 = _host.Profile.RomSha256 }];

            // The manifest gets a fresh id and a name taken from the running profile, and the
            // canvas takes the dialog's size.
            LayoutManifest manifest = new()
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = $"{_host.Profile.Name} (new layout)",
                CanvasWidth = width,
                CanvasHeight = height,
                Roms = roms,
                Elements = elements,
            };

            // Adopted with an empty, case-insensitive asset map, no artwork and no file path.
            AdoptLayout(manifest, new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase), NoArtwork, path: null);
            RebuildElementList();
            // Opens in edit mode and marked dirty, since none of it is on disk yet.
            SetEditMode(true);
            MarkDirty();
            SetStatus(outcome);
        }

        /// <summary>
        /// Writes the manifest and its assets, and resets the working layout to what is now on
        /// disk. When asked, the machine and its emulator are re-bound to the file, because an
        /// emulator is constructed against one layout.
        /// </summary>
        private void WriteBundle(LayoutManifest manifest, string path, bool rebindMachine)
        {
            // The canvas size is noted before fitting, so the status can report whether fitting
            // changed it.
            double sourceWidth = manifest.CanvasWidth;
            double sourceHeight = manifest.CanvasHeight;
            // Fitting to content happens only while editing, and only when the setting is on.
            if (_editMode && _settings.FitCanvasToContentOnSave)
                manifest = CanvasContentFit.Apply(manifest);
            bool canvasFitted =
                manifest.CanvasWidth != sourceWidth || manifest.CanvasHeight != sourceHeight;

            Dictionary<string, byte[]> assets;
            int pruned;
            // Assets that no element references are left out of what is written, and pruned counts
            // them for the message.
            assets = AssetPruner.Prune(manifest, _layoutAssets, out pruned);
            LayoutBundle bundle = new(manifest, assets);

            string? originalPath = _layoutPath;
            try
            {
                LayoutBundleWriter.WriteFile(bundle, path, claimedPaths: [originalPath]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On a write failure nothing below runs: the path, the model, the dirty flag and
                // the autosave all stay as they were.
                SetStatus($"Could not save {Path.GetFileName(path)}: {ex.Message}");
                return;
            }

            // Only after a successful write does the window take the new path and reset the model
            // to the manifest as written, including any canvas fit.
            _layoutPath = path;
            // A layout saved for the first time now has a file to keep its autosave beside.
            StartOrStopAutosave();
            _editModel?.ResetTo(manifest);
            _settings.RememberActiveSkin(manifest.Id, _activeSkinId);
            SaveSettings();
            MarkSaved();
            // The autosave is deleted once the file on disk matches the model.
            DeleteAutosave();

            AddRecent(path);

            RebuildElementList();
            UpdateRomIdentity();

            // For example, a count of 1 gives "1 unused image removed." and a count of 3 gives "3
            // unused images removed."
            string saved = pruned > 0
                ? $"Saved. {pruned} unused image{(pruned == 1 ? "" : "s")} removed."
                : "Saved.";
            if (canvasFitted)
            {
                saved +=
                    $" Canvas fitted to {manifest.CanvasWidth:0.##} x {manifest.CanvasHeight:0.##}.";
                // Re-rendered because the canvas size held by the model has changed.
                RenderWorkingLayout();
            }
            SetStatus(saved);

            if (!rebindMachine)
                return;

            /// The machine is re-bound to the saved file. A bundle the machine cannot be
            /// rebuilt from was still saved, and says so.
            try
            {
                // The profile is built from the saved manifest and path. The claim supplies the
                // battery path the stats panel attaches to, and the IsScratch flag for the
                // session.
                CabinetProfile profile = CabinetProfileFactory.FromLayout(manifest, path);
                CabinetClaim claim = CabinetClaim.Take(profile.BatteryPath, profile.MachineStatePath);
                CabinetStatsPanel.SaveLifetime();
                _statsRebindBatteryPath = claim.BatteryPath;
                _host.RequestRebindScope(profile, claim);
                // This status replaces the plain save message set above.
                SetStatus($"{saved} It is a cabinet of its own, so the machine has been powered up on its own battery.");
                ApplyScratchSession(claim.IsScratch);
            }
            catch (Exception ex) when (ex is FileNotFoundException or IOException)
            {
                // A failure here does not undo the save; the status reports both the save and the
                // failure.
                SetStatus($"{saved} It could not be opened as a machine: {ex.Message}");
            }
        }

        /// <summary>
        /// The path recorded in the manifest's ROM list: repository-relative where the ROM
        /// lives under the repository, so the layout remains portable between checkouts, and
        /// the original form otherwise.
        /// </summary>
        private static string RomReference(string romPath)
        {
            // Example: with the repository at root and a ROM at root/roms/a.bin, this gives
            // roms/a.bin. A ROM outside the repository yields a path starting with "..", so its
            // original form is kept instead.
            string? root = CabinetProfileFactory.RepositoryRoot();
            if (root is not null)
            {
                string relative = Path.GetRelativePath(root, romPath);
                if (!relative.StartsWith("..", StringComparison.Ordinal))
                    return relative.Replace('\\', '/');
            }

            // Backslashes become forward slashes in either case.
            return romPath.Replace('\\', '/');
        }

        private static string Sanitise(string name)
        {
            string sanitised = new(
                [.. name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)]
            );
            // A name that is empty or all blanks after trimming falls back to "layout".
            return sanitised.Trim() is var trimmed && trimmed.Length > 0 ? trimmed : "layout";
        }
        private void OnMenuEditCopyFormat(object sender, RoutedEventArgs e) => CopyFormat();

        /// <summary>
        /// Arms the format painter from the lone selected element, or disarms it if it is already
        /// armed.
        /// </summary>
        private void CopyFormat()
        {
            if (_formatPainter.IsArmed)
            {
                /// A second press puts the button up again, rather than silently doing nothing.
                DisarmFormatPainter();
                return;
            }

            // Needs both an open model and a primary selection to copy from.
            if (_editModel is not { } model || PrimarySelection is not { } source)
            {
                SetStatus("Select an element before copying its format.");
                return;
            }

            /// An extraction in flight is abandoned.
            CancelExtract();
            // Arm returns false when source.Id is no longer in the model, and the painter then
            // stays down.
            if (!_formatPainter.Arm(model, source.Id))
            {
                SetStatus("That element no longer exists, so its format could not be copied.");
                return;
            }

            // The chrome and the Edit menu are refreshed so the armed state shows; the layout
            // itself is not dirtied.
            UpdateFormatPainterChrome();
            UpdateEditMenuState();
            SetStatus($"Format painter: copied {FormatKind(source)} style and size. Click another {FormatKind(source)}; Escape cancels.");
        }

        /// <summary>
        /// Puts the painter down and, when asked, says why out loud, so the canvas going back to
        /// normal is always explained rather than looking like a control that did nothing. It is
        /// chrome, not the save state, so it never dirties the file. Returns whether there was a
        /// painter to put down.
        /// </summary>
        private bool DisarmFormatPainter(bool announce = true)
        {
            // Disarm reports whether the painter was armed, and the chrome and menu are refreshed
            // either way.
            bool wasArmed = _formatPainter.Disarm();

            UpdateFormatPainterChrome();
            UpdateEditMenuState();
            // Stays silent when nothing was armed, or when a caller passes announce as false.
            if (wasArmed && announce)
                SetStatus("Format painter cancelled.");

            return wasArmed;
        }
    }
}
