/*
 * Cuts sprites from the backdrop photo for new or existing elements, restores the shipped layout
 * bundles into the user's library, and imports one style of another bundle as a new skin. Both
 * crop paths read their photos through TryGetBackdropSources and CropAsync, which add each sprite
 * to the shared layout assets. They then place the result from the PhotoAnchor through the board's
 * photo frame when one exists, or from the raw box otherwise. The import reads a bundle and warns
 * when its ROM hash differs from the running one. It then lets the user pick a style and a name,
 * matches visuals by name and kind, appends the skin and switches to it.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.WinUI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a new element from a dragged box on the working board's backdrop, adds it to the
        /// model, selects it alone and records the addition for undo. A failed crop returns with
        /// the status CropAsync already set, leaving the model unchanged.
        /// </summary>
        private async Task ExtractFromBoxAsync(ElementBounds box)
        {
            if (_editModel is null)
            {
                return;
            }

            // Both sources come from the working board; false means it has no readable backdrop
            // photo.
            if (!TryGetBackdropSources(out ExtractSource darkSource, out ExtractSource litSource))
            {
                SetStatus("The backdrop photo could not be read to cut from.");
                return;
            }

            (string darkPath, PhotoAnchor anchor) = await CropAsync(darkSource, box);
            if (darkPath is null || anchor is null)
            {
                return;
            }

            string litPath = null;
            // Tiles take only the dark crop. Every other kind also cuts the lit photo when there
            // is one, and a failed lit crop returns after the dark sprite has already joined the
            // assets.
            if (litSource is not null && _extractKind != ExtractedKind.Tile)
            {
                litPath = (await CropAsync(litSource, box)).Item1;
                if (litPath is null)
                {
                    return;
                }
            }

            RefreshLayoutArtwork();
            // With a photo frame available, the rectangle is derived back from the anchor in photo
            // pixels, so it matches what was actually cut; otherwise the dragged box stands as is.
            ElementBounds placed = TryGetPhotoFrame(out PhotoFrame frame)
                ? Placed(PhotoAnchorGeometry.DeriveBox(anchor, ref frame))
                : box;

            LayoutElement element = Create(_extractKind, darkPath, litPath, placed, anchor, WorkingBoard());

            _selected.Clear();
            _selected.Add(element.Id);
            _editModel.Add(element);
            // The index recorded with the element is Count - 1, the last position once the Add has
            // run.
            _undo.Push(new ElementAddRemoveAction(_editModel, [(_editModel.Elements.Count - 1, element)], true));

            // Example: a 40 by 20 pixel lamp cut from both photos reads "Cut a 40 by 20 pixel lamp
            // out of the dark and lit photos." followed by the lamp's next step.
            AfterStructuralEdit(
                $"Cut a {anchor.Width} by {anchor.Height} pixel {Name(_extractKind)} out of the " +
                (litPath is null ? "photo. " : "dark and lit photos. ") +
                NextStep(_extractKind));
        }

        /// <summary>
        /// Copies every bundle shipped with the build into the user's layouts folder after
        /// confirmation, overwriting only files of the same name.
        /// </summary>
        private async Task ResetLayoutsToFactoryAsync()
        {
            string folder = LayoutsLocation.Resolve(_settings);
            IReadOnlyList<string> shipped = LayoutsLocation.ListShippedBundles();

            // An empty shipped list is reported as an error before any dialog appears.
            if (shipped.Count == 0)
            {
                ShowLayoutResetSummary(InfoBarSeverity.Error,
                    "Layouts were not restored",
                    "This build has no shipped layout bundles to copy.");
                return;
            }

            // Cancel is the default button, so pressing Enter overwrites nothing.
            var dialog = new ContentDialog
            {
                Title = "Factory reset all layouts?",
                Content = "DALVIDEX will copy every layout shipped with this build into:\n\n" + folder +
                    "\n\nFiles with the same name will be overwritten. Layouts you created under other names will be left alone. Batteries and save states are not touched.",
                PrimaryButtonText = "Reset layouts",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            // A ContentDialog needs a XamlRoot before ShowAsync, taken here from the window's root
            // grid.
            dialog.XamlRoot = RootGrid.XamlRoot;

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // Declared outside the try so a failure can report how far the loop got.
            int copied = 0;
            try
            {
                // Creating the folder first lets a library that does not exist yet receive the
                // copies.
                Directory.CreateDirectory(folder);

                foreach (string source in shipped)
                {
                    string target = Path.Combine(folder, Path.GetFileName(source));

                    // When the shipped bundle already resolves to the target file, compared
                    // case-insensitively, the copy is skipped instead of copying a file onto
                    // itself.
                    if (!string.Equals(Path.GetFullPath(source),
                        Path.GetFullPath(target),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(source, target, overwrite: true);
                    }

                    // Counts every bundle now in place, skipped ones included. Example: with 5
                    // shipped and a failure on the third copy, the summary reads "2 of 5".
                    copied++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access failures land here; earlier copies stay in the folder, so the
                // result is reported as partial.
                ShowLayoutResetSummary(InfoBarSeverity.Error,
                    "Layouts were only partly restored",
                    $"{copied} of {shipped.Count} shipped layouts were copied. {ex.Message}");
                return;
            }

            // Example: 1 gives "1 shipped layout", 3 gives "3 shipped layouts".
            ShowLayoutResetSummary(InfoBarSeverity.Success,
                "Layouts restored",
                $"{copied} shipped layout{(copied == 1 ? "" : "s")} copied to the library. " +
                "Your other layouts, batteries and save states were not touched.");
        }

        /// <summary>
        /// Cuts the requested slots of an existing element out of the backdrop on the element's own
        /// board and lands them in one Commit. A given box replaces the element's resolved
        /// rectangle.
        /// </summary>
        private async Task ReExtractElementAsync(
            string id,
            ElementBounds? box,
            ExtractSlots slots,
            Func<LayoutElement, ExtractSlots, string, LayoutElement> apply)
        {
            // The scope is filled step by step with the cut paths, the first anchor and the
            // placement, and its Apply is what Commit later runs.
            var commit = new ExtractApplyScope
            {
                apply = apply
            };

            // A missing model, or an id no longer in the model, ends the call quietly.
            LayoutElement element = _editModel?.Find(id);
            if (element is null)
            {
                return;
            }

            if (!TryGetBackdropSources(element.Board, out ExtractSource darkSource, out ExtractSource litSource))
            {
                SetStatus("The backdrop photo could not be read to cut from.");
                return;
            }

            // Without a box, the rectangle is that of the element as ResolveActiveElement returns
            // it.
            ElementBounds bounds = box ?? ElementBounds.Of(ResolveActiveElement(element));

            // Example: a 3 by 40 element is refused before any photo is decoded.
            if (bounds.Width < 4 || bounds.Height < 4)
            {
                SetStatus("That element is too small to cut anything out of.");
                return;
            }

            var sources = new List<(ExtractSource, ExtractSlots)>();

            if (slots is ExtractSlots.Both or ExtractSlots.Dark)
            {
                sources.Add((darkSource, ExtractSlots.Dark));
            }

            if (slots is ExtractSlots.Both or ExtractSlots.Lit)
            {
                // Lit and Both need a lit photo; without one nothing is cut, not even the dark
                // state.
                if (litSource is null)
                {
                    SetStatus("The backdrop carries no lit photo to cut a lit sprite from.");
                    return;
                }

                sources.Add((litSource, ExtractSlots.Lit));
            }

            commit.cut = new List<(ExtractSlots, string)>(sources.Count);
            commit.anchor = null;

            foreach ((ExtractSource source, ExtractSlots slot) in sources)
            {
                (string path, PhotoAnchor anchor) = await CropAsync(source, bounds);

                // A failed crop stops the call, and crops already made are never committed.
                if (path is null || anchor is null)
                {
                    return;
                }

                commit.cut.Add((slot, path));

                // Only the first anchor is kept, which in Both is the dark one; both states are
                // cut from the same box and placement.
                if (commit.anchor is null)
                {
                    commit.anchor = anchor;
                }
            }

            RefreshLayoutArtwork();

            // As for a new element, the placement comes from the anchor through the element's
            // board frame when there is one, else from the unadjusted bounds.
            commit.placed = commit.anchor is not null && TryGetPhotoFrame(element.Board, out PhotoFrame frame)
                ? Placed(PhotoAnchorGeometry.DeriveBox(commit.anchor, ref frame))
                : bounds;

            Commit<LayoutElement>(id, commit.Apply);

            UpdatePropertyDock();
            // Example: Both with a 40 by 20 anchor reads "Cut both states out of the photo, 40 by
            // 20 pixels."
            SetStatus($"Cut {Describe(slots)} out of the photo, {commit.anchor.Width} by {commit.anchor.Height} pixels.");
        }

        /// <summary>
        /// Imports one style of another bundle as a new skin on the layout being edited, then makes
        /// it active.
        /// </summary>
        private async Task ImportCabinetStyleAsync()
        {
            // Carries the name box and validation text used by its Closing handler, with this
            // window as owner.
            var dialogState = new StyleNameValidation
            {
                owner = this
            };

            // Needs edit mode and an open model; otherwise no file picker is shown.
            if (!_editMode || _editModel is null)
            {
                SetStatus("Enter Edit Mode before importing a cabinet style.");
                return;
            }

            string path = FileDialog.PickSingleFile(WindowHandle, LayoutsLocation.StartFolderFor(_settings, _layoutPath),
                new[] { ("Cabinet layout (*.dalvidex)", "*.dalvidex"), ("All files", "*.*") },
                "Import a cabinet style");

            if (path is null)
            {
                return;
            }

            LayoutBundle bundle;
            try
            {
                bundle = LayoutBundleReader.ReadFile(path);
            }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or InvalidDataException or
                System.Text.Json.JsonException or
                UnsupportedSchemaVersionException or
                UnsupportedFeatureException)
            {
                // Unreadable, malformed or unsupported bundles are logged under import-skin and
                // reported in the status; other exceptions are not caught here.
                LoadFailureLog.Record("import-skin", path, ex);

                SetStatus("Could not read " + Path.GetFileName(path) + ": " + ex.Message);
                return;
            }

            string bundleSha = bundle.Manifest.HostBoard()?.Sha256;
            bool otherMachine = false;
            if (!string.IsNullOrEmpty(bundleSha))
            {
                string romSha = _host.Profile.RomSha256;
                // The machine counts as different only when both hashes are present and differ,
                // ignoring case; a missing hash on either side skips the warning.
                otherMachine = !string.IsNullOrEmpty(romSha) &&
                    !string.Equals(bundleSha, romSha, StringComparison.OrdinalIgnoreCase);
            }

            if (otherMachine)
            {
                var warning = new ContentDialog
                {
                    Title = "Different machine",
                    Content = Path.GetFileName(path) +
                        " was built for a different machine. Its visuals can still be imported, but its lamp, button, reel, display and coin details belong to that machine and will need re-checking here.",
                    PrimaryButtonText = "Import anyway",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close
                };

                warning.XamlRoot = RootGrid.XamlRoot;

                // Cancel is the default, and any answer but Import anyway ends the import.
                if (await warning.ShowAsync() != ContentDialogResult.Primary)
                {
                    return;
                }
            }

            var styles = new ComboBox
            {
                Header = "Style to import",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // The Base entry comes first and is the one selected at start.
            styles.Items.Add(new ComboBoxItem
            {
                Content = "Base",
                Tag = BaseStyleTag
            });

            foreach (CabinetSkin skin in bundle.Manifest.Skins)
            {
                // Skin ids are stored in D format so Guid.TryParse can read them back after the
                // dialog closes.
                styles.Items.Add(new ComboBoxItem
                {
                    Content = skin.Name,
                    Tag = skin.Id.ToString("D")
                });
            }

            styles.SelectedIndex = 0;

            // Example: a bundle named "Deck" suggests "Deck style".
            dialogState.name = new TextBox
            {
                Header = "New style name",
                Text = bundle.Manifest.Name + " style"
            };

            dialogState.validation = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.Red),
                TextWrapping = TextWrapping.Wrap
            };

            var panel = new StackPanel
            {
                Spacing = 12,
                MinWidth = 420
            };

            panel.Children.Add(styles);
            panel.Children.Add(dialogState.name);
            panel.Children.Add(dialogState.validation);

            var importDialog = new ContentDialog
            {
                Title = "Import cabinet style",
                Content = panel,
                PrimaryButtonText = "Import",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            importDialog.XamlRoot = RootGrid.XamlRoot;
            importDialog.Closing += dialogState.OnClosing;

            if (await importDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // An entry whose tag does not parse as a Guid gives null as the style id passed to
            // Resolve.
            Guid? styleId = Guid.TryParse((styles.SelectedItem as ComboBoxItem)?.Tag as string, out Guid parsed)
                ? parsed
                : null;

            LayoutManifest visuals = CabinetSkinVisuals.Resolve(bundle.Manifest, styleId);
            // The layout as it stands, kept as the before state handed to ApplySkinManifestEdit.
            LayoutManifest before = _editModel.ToManifest();

            IReadOnlyList<string> unmatched = default;
            // Pairs source visuals with this layout's elements by name and kind, and lists in
            // unmatched the source element names that found no partner.
            IReadOnlyList<SkinElementOverride> overrides = SkinImport.MatchVisuals(visuals.Elements, before.Elements,
                bundle.Assets, _layoutAssets, out unmatched);

            // With nothing matched, no skin is added.
            if (overrides.Count == 0)
            {
                SetStatus("No elements in " + Path.GetFileName(path) +
                    " matched this layout by name and kind.");
                return;
            }

            // The new skin gets a fresh id, the trimmed name and the chosen style's background
            // colour.
            var imported = new CabinetSkin
            {
                Id = Guid.NewGuid(),
                Name = dialogState.name.Text.Trim(),
                BackgroundColour = visuals.BackgroundColour,
                Overrides = overrides
            };

            // The skin is appended after the existing ones in a new list.
            LayoutManifest after = before with { Skins = [.. before.Skins, imported] };

            RefreshLayoutArtwork();
            // Example: unmatched names A and B give "2 source elements did not match by name and
            // kind: A, B".
            ApplySkinManifestEdit(before, after, unmatched.Count == 0
                ? $"Imported {imported.Name} from {Path.GetFileName(path)}."
                : $"Imported {imported.Name}; {unmatched.Count} source element{(unmatched.Count == 1 ? "" : "s")} did not match by name and kind: " +
                    string.Join(", ", unmatched));

            SwitchActiveSkin(imported.Id, true);

            // Only a bundle from another machine leads on to a prompt for notes on re-checking its
            // machine-specific details.
            if (otherMachine)
            {
                await PromptWriteRecheckNotesAsync(Path.GetFileName(path), imported.Name);
            }
        }
    }
}

#pragma warning restore 1591
