/*
 * Small nested helpers carry the state that the main window's event handlers and LINQ queries
 * need. They include per-property edits that return a copy of an LED display with one field
 * replaced, predicates over cabinet skins and element ids, and handlers for the log-folder, list
 * and style dialogs. StyleManager keeps the style list in step with the edit model: each action
 * builds a new manifest with `with`, passes the old and new manifests to ApplySkinManifestEdit,
 * and then rebuilds the list. AddSpriteStateMachine and ConfirmStateMachine are async state
 * machines that run until an await is pending, store the awaiter and state, and resume when their
 * builder calls MoveNext again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Dalvidex.Core;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    private sealed partial class FontFamilyEdit
    {
        /// <summary>
        /// Builds a copy of the display whose FontFamily comes from value after NullIfEmpty,
        /// leaving every other field and the source record unchanged; the result is typed as
        /// LayoutElement so it can stand where a general element is expected.
        /// </summary>
        internal Dalvidex.Layout.LayoutElement SetFontFamily(Dalvidex.Layout.LedDisplayElement source)
        {
            return source with {
                FontFamily = NullIfEmpty(this.value)
            };
        }
    }

    private sealed class CharacterSpacingEdit
    {
        /// <summary>
        /// Spacing copied straight into the element; unlike the colour and font edits it is an int
        /// and skips the NullIfEmpty step.
        /// </summary>
        public int value;

        /// <summary>
        /// Returns a copy of the display with only CharacterSpacing replaced; the source record is
        /// not modified.
        /// </summary>
        internal Dalvidex.Layout.LayoutElement SetCharacterSpacing(Dalvidex.Layout.LedDisplayElement source)
        {
            return source with {
                CharacterSpacing = this.value
            };
        }
    }

    private sealed class GlassColourEdit
    {
        /// <summary>
        /// Colour text for the glass, passed through NullIfEmpty before it is stored on the
        /// element.
        /// </summary>
        public string value;

        /// <summary>
        /// Copies the display with GlassColour set from value; all other properties carry over from
        /// source.
        /// </summary>
        internal Dalvidex.Layout.LayoutElement SetGlassColour(Dalvidex.Layout.LedDisplayElement source)
        {
            return source with {
                GlassColour = NullIfEmpty(this.value)
            };
        }
    }

    private sealed class BorderColourEdit
    {
        /// <summary>
        /// Colour text for the border, passed through NullIfEmpty like the glass colour.
        /// </summary>
        public string value;

        /// <summary>
        /// Copies the display with BorderColour set from value, leaving source untouched.
        /// </summary>
        internal Dalvidex.Layout.LayoutElement SetBorderColour(Dalvidex.Layout.LedDisplayElement source)
        {
            return source with {
                BorderColour = NullIfEmpty(this.value)
            };
        }
    }

    /// <summary>
    /// Holds the active skin id and the window so both predicates can be handed to LINQ filters
    /// without further parameters.
    /// </summary>
    private sealed class SkinCleanup
    {
        public System.Guid active;
        public MainWindow owner;

        /// <summary>
        /// True for every skin except the one whose Id equals active, so a filter with this keeps
        /// all skins but the active one.
        /// </summary>
        internal bool IsNotActive(Dalvidex.Layout.CabinetSkin skin)
        {
            return skin.Id != this.active;
        }

        /// <summary>
        /// True when there is no edit model, because the ?. then yields null and the comparison
        /// succeeds, and also when Find returns null for id.
        /// </summary>
        internal bool IsMissingElement(string id)
        {
            return this.owner._editModel?.Find(id) == null;
        }
    }

    private sealed class SlugMatch
    {
        /// <summary>
        /// The text every candidate is compared against.
        /// </summary>
        public string text;

        internal bool Matches(string slug)
        {
            // Ordinal comparison that ignores case, so "Side-Art" matches "side-art"; slug must be
            // non-null because the call is made on it, while a null text never matches.
            return slug.Equals(this.text, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// State shared by the log-folder controls: the picker, the default button and the open button
    /// all read and write the box text, chosenDirectory and the enabled state of useDefault, and
    /// keep them consistent.
    /// </summary>
    private sealed class LogFolderSettings
    {
        public MainWindow owner;
        /// <summary>
        /// Null means the default DalvidexStorage.LogsDirectory is in effect; only a successful pick
        /// sets a path here.
        /// </summary>
        public string chosenDirectory;
        public TextBox directoryBox;
        public Button useDefault;

        /// <summary>
        /// Async void click handler. It starts the picker state machine at state -1 and returns as
        /// soon as the first await is pending.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.LogFolderSettings.ChooseFolderStateMachine))]
        internal void ChooseFolder(object e, RoutedEventArgs p)
        {
            // A fresh default struct; state -1 makes MoveNext take the start branch, which opens
            // the picker.
            MainWindow.LogFolderSettings.ChooseFolderStateMachine stateMachine = default;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.closure = this;
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
        }

        /// <summary>
        /// Returns to the default folder. The button is disabled because the default is already
        /// showing, and the next pick enables it again.
        /// </summary>
        internal void UseDefaultFolder(object e, RoutedEventArgs p)
        {
            this.chosenDirectory = null;
            this.directoryBox.Text = DalvidexStorage.LogsDirectory;
            this.useDefault.IsEnabled = false;
        }

        /// <summary>
        /// Creates the folder first so a first-run path that does not exist yet can still be
        /// opened. CreateDirectory does nothing if the folder is already there.
        /// </summary>
        internal void OpenFolder(object e, RoutedEventArgs p)
        {
            try
            {
                Directory.CreateDirectory(this.directoryBox.Text);
                // UseShellExecute must be true for a directory path, so the shell opens it in a
                // folder window instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo(this.directoryBox.Text) {
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or Win32Exception or System.ArgumentException)
            {
                this.owner.SetStatus("Could not open the log folder: " + ex.Message);
            }
        }

        /// <summary>
        /// State values: -1 running or not started, 0 suspended on the picker, -2 finished.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct ChooseFolderStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;
            public MainWindow.LogFolderSettings closure;
            private System.Runtime.CompilerServices.TaskAwaiter<Windows.Storage.StorageFolder> awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                MainWindow.LogFolderSettings settings = this.closure;
                try
                {
                    try
                    {
                        Windows.Storage.StorageFolder result;
                        System.Runtime.CompilerServices.TaskAwaiter<Windows.Storage.StorageFolder> awaiter;
                        // Any state other than 0 means a first run, which shows the picker; state
                        // 0 means a resume after the pick completed.
                        if (num != 0)
                        {
                            // FolderPicker needs at least one FileTypeFilter entry or showing it
                            // fails, so the wildcard is added even though only folders are chosen.
                            FolderPicker folderPicker = new FolderPicker {
                                SuggestedStartLocation = PickerLocationId.ComputerFolder,
                                FileTypeFilter = { "*" }
                            };
                            // In a desktop WinUI app the picker has to be bound to the window
                            // handle before it is shown.
                            InitializeWithWindow.Initialize(folderPicker, settings.owner.WindowHandle);
                            awaiter = folderPicker.PickSingleFolderAsync().GetAwaiter();
                            // If the pick is still open, the awaiter and state 0 are stored, and
                            // the builder resumes MoveNext when the pick ends, taking the else
                            // branch below.
                            if (!awaiter.IsCompleted)
                            {
                                int suspended = 0;
                                num = suspended;
                                this.state = suspended;
                                this.awaiter = awaiter;
                                this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // On resume the stored awaiter is taken back, the field is cleared,
                            // and the state is set to -1 while the rest runs.
                            awaiter = this.awaiter;
                            this.awaiter = default;
                            int num2 = -1;
                            num = num2;
                            this.state = num2;
                        }

                        result = awaiter.GetResult();
                        // A null folder means the user cancelled; the box, chosenDirectory and
                        // useDefault then keep their earlier values.
                        if (result != null)
                        {
                            settings.chosenDirectory = result.Path;
                            settings.directoryBox.Text = result.Path;
                            settings.useDefault.IsEnabled = true;
                        }
                    }
                    catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.ArgumentException)
                    {
                        settings.owner.SetStatus("Could not choose the log folder: " + ex.Message);
                    }
                }
                catch (System.Exception exception)
                {
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }

                this.state = -2;
                this.builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
    }

    private sealed class SizePresetButtons
    {
        public NumberBox widthBox;
        public NumberBox heightBox;

        internal Button CreateButton(string caption, double width, double height)
        {
            Button result = new Button {
                Content = caption
            };
            // The lambda captures this call's width and height, so each button keeps its own pair;
            // for example, a button created with 1920 and 1080 writes exactly those values into
            // the two boxes.
            RoutedEventHandler value = (object _, RoutedEventArgs _) => {
                this.widthBox.Value = width;
                this.heightBox.Value = height;
            };
            result.Click += value;
            return result;
        }
    }

    private sealed class ListDialogState
    {
        public ContentDialog dialog;
        public ListView list;

        internal void OnSelectionChanged(object e, global::Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs p)
        {
            // The primary button is enabled only while a row is selected, so the dialog cannot be
            // confirmed with nothing chosen.
            this.dialog.IsPrimaryButtonEnabled = this.list.SelectedItem != null;
        }
    }

    /// <summary>
    /// Row 0 of the list is always Base. Rows 1 to n follow the manifest's Skins order, each tagged
    /// with the skin id in "D" format, which is how SelectedSkinId maps a row back to a skin.
    /// </summary>
    private sealed class StyleManager
    {
        public ListView styles;
        public MainWindow owner;
        public TextBlock message;
        public TextBox name;
        public Button rename;
        public Button delete;
        public ContentDialog dialog;

        internal void Reload(Guid? select = null)
        {
            // The list is rebuilt from the model on every call, so it always mirrors the current
            // manifest and never patches rows in place.
            this.styles.Items.Clear();
            this.styles.Items.Add(new ListViewItem {
                Content = "Base",
                Tag = BaseStyleTag
            });
            foreach (CabinetSkin skin in this.owner._editModel.ToManifest().Skins)
            {
                global::Microsoft.UI.Xaml.Controls.ItemCollection items = this.styles.Items;
                ListViewItem item = new ListViewItem {
                    Content = skin.Name,
                    Tag = skin.Id.ToString("D")
                };
                object value = item;
                items.Add(value);
            }

            // An explicit select takes precedence, then the active skin; if both are null the Base
            // row is selected.
            Guid? nullable = select ?? this.owner._activeSkinId;
            global::Microsoft.UI.Xaml.Controls.ListView styles;
            int selectedIndex;
            if (nullable.HasValue)
            {
                Guid which = nullable.GetValueOrDefault();
                styles = this.styles;
                // The +1 skips the Base row, so the skin at index 1 lands on row 2. An id that is
                // no longer in Skins, such as a deleted one, falls back through DefaultIfEmpty(0)
                // to Base.
                selectedIndex = this.owner._editModel.ToManifest().Skins
                    .Select((CabinetSkin skin, int index) => (skin, index))
                    .Where(item => item.skin.Id == which)
                    .Select(item => item.index + 1)
                    .DefaultIfEmpty(0)
                    .First();
            }
            else
            {
                selectedIndex = 0;
                styles = this.styles;
            }

            styles.SelectedIndex = selectedIndex;
        }

        internal Guid? SelectedSkinId()
        {
            ListViewItem selectedItem = this.styles.SelectedItem as ListViewItem;
            string s;
            // Returns null when nothing is selected, when the tag is not a string, or when it does
            // not parse as a Guid; callers treat null as the Base row.
            return selectedItem == null || (s = selectedItem.Tag as string) == null || !Guid.TryParse(s, out Guid id) ? null : id;
        }

        /// <summary>
        /// Checks the trimmed name, writes the reason for a rejection into message, and never
        /// changes the manifest itself.
        /// </summary>
        internal bool ValidateName(string proposed, Guid? except = null)
        {
            string trimmed = proposed.Trim();
            bool result;
            if (trimmed.Length == 0)
            {
                this.message.Text = "Enter a style name first.";
                result = false;
            }
            else if (this.owner._editModel.ToManifest().Skins.Any((CabinetSkin skin) => (!except.HasValue || skin.Id != except.GetValueOrDefault()) && string.Equals(skin.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                this.message.Text = "That style name is already in use.";
                result = false;
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Refreshes the name box, the button states and the hint for the chosen row. A null guid,
        /// or a skin Find cannot resolve, shows "Base".
        /// </summary>
        internal void OnSelectionChanged(object e, SelectionChangedEventArgs p)
        {
            Guid? guid = this.SelectedSkinId();
            CabinetSkin cabinetSkin = CabinetSkinVisuals.Find(this.owner._editModel.ToManifest(), guid);
            this.name.Text = cabinetSkin?.Name ?? "Base";
            this.rename.IsEnabled = guid != null;
            this.delete.IsEnabled = guid != null;
            this.message.Text = guid == null ? "Base cannot be renamed or deleted. Duplicate it to start a new style." : "Visual edits made while this style is active are stored in its overrides.";
        }

        /// <summary>
        /// Adds " copy" unless the name already ends with it. "Night" becomes "Night copy", but
        /// duplicating "Night copy" proposes "Night copy" again, which ValidateName then rejects as
        /// in use.
        /// </summary>
        internal void Duplicate(object e, RoutedEventArgs p)
        {
            string proposed = this.name.Text.EndsWith(" copy", StringComparison.OrdinalIgnoreCase) ? this.name.Text : this.name.Text + " copy";
            if (this.ValidateName(proposed))
            {
                LayoutManifest layoutManifest = this.owner._editModel.ToManifest();
                Guid? guid = this.SelectedSkinId();
                // Resolves the manifest as seen through the selected style. The new skin takes
                // that background and one override per element from Capture, so it starts as a
                // full snapshot of what that style shows.
                LayoutManifest layoutManifest2 = CabinetSkinVisuals.Resolve(layoutManifest, guid);
                CabinetSkin item = new CabinetSkin {
                    Id = Guid.NewGuid(),
                    Name = proposed.Trim(),
                    BackgroundColour = layoutManifest2.BackgroundColour,
                    Overrides = layoutManifest2.Elements.Select((LayoutElement element) => CabinetSkinVisuals.Capture(element, element.Id)).ToList()
                };
                // The new skin is appended, so it ends up on the last row of the list.
                LayoutManifest manifest = layoutManifest with {
                    Skins = layoutManifest.Skins.Append(item).ToList()
                };
                // The edit is applied before the switch and the reload, because Reload reads the
                // skins from the edit model and must see the new one to select its row.
                this.owner.ApplySkinManifestEdit(layoutManifest, manifest, "Duplicated " + MainWindow.StyleName(layoutManifest, guid) + ".");
                this.owner.SwitchActiveSkin(new global::System.Nullable<global::System.Guid>(item.Id), remember: true);
                this.Reload(new global::System.Nullable<global::System.Guid>(item.Id));
            }
        }

        internal void Rename(object e, RoutedEventArgs p)
        {
            // Base gives a null id and is left alone, which matches the disabled Rename button.
            Guid? selected = this.SelectedSkinId();
            if (!selected.HasValue)
            {
                return;
            }

            Guid guid = selected.GetValueOrDefault();
            if (!this.ValidateName(this.name.Text, guid))
            {
                return;
            }

            LayoutManifest manifest = this.owner._editModel.ToManifest();
            string text = this.name.Text.Trim();
            // Replaces only the matching skin's Name and keeps the order of Skins, so the list
            // rows keep their positions.
            LayoutManifest layoutManifest2 = manifest with {
                Skins = manifest.Skins.Select((CabinetSkin skin) => skin.Id == guid ? skin with {
                    Name = text
                } : skin).ToList()
            };
            this.owner.ApplySkinManifestEdit(manifest, layoutManifest2, "Renamed cabinet style to " + text + ".");
            this.Reload(new global::System.Nullable<global::System.Guid>(guid));
        }

        internal void Delete(object e, RoutedEventArgs p)
        {
            Guid? selected = this.SelectedSkinId();
            if (!selected.HasValue)
            {
                return;
            }

            Guid guid = selected.GetValueOrDefault();
            LayoutManifest manifest = this.owner._editModel.ToManifest();
            // The name is read before the skin is removed, because StyleName looks it up in the
            // manifest that still contains it.
            string styleName = MainWindow.StyleName(manifest, new global::System.Nullable<global::System.Guid>(guid));
            LayoutManifest layoutManifest = manifest with {
                Skins = manifest.Skins.Where((CabinetSkin skin) => skin.Id != guid).ToList()
            };
            this.owner.ApplySkinManifestEdit(manifest, layoutManifest, "Deleted cabinet style " + styleName + ".");
            // Deleting the active style switches to Base, so the window is never left on an id
            // that no longer exists.
            if (this.owner._activeSkinId == guid)
            {
                this.owner.SwitchActiveSkin(null, remember: true);
            }

            // Passing null makes Reload fall back to the active skin, which is Base after deleting
            // the active style or the unchanged active style otherwise.
            this.Reload(null);
        }

        internal void ImportSkin(object e, RoutedEventArgs p)
        {
            // This dialog is hidden before the import starts, because WinUI allows only one
            // ContentDialog open at a time.
            this.dialog.Hide();
            this.owner.ImportCabinetStyleAsync();
        }

        internal void AddPhotoSkin(object e, RoutedEventArgs p)
        {
            // Hidden first for the same reason, before the photo skin flow opens its own pickers
            // or dialogs.
            this.dialog.Hide();
            this.owner.AddPhotoSkinFromImage();
        }
    }

    private sealed class SkinRenamer
    {
        public Guid id;
        public string trimmed;

        /// <summary>
        /// Renames only the skin whose Id matches; every other skin is returned as the same
        /// instance.
        /// </summary>
        internal CabinetSkin Apply(CabinetSkin skin)
        {
            return skin.Id == this.id ? skin with {
                Name = this.trimmed
            } : skin;
        }
    }

    private sealed class SkinRemover
    {
        public Guid id;

        /// <summary>
        /// Keeps every skin but the one with id, so a Where filter with this removes exactly that
        /// skin.
        /// </summary>
        internal bool Keeps(CabinetSkin skin)
        {
            return skin.Id != this.id;
        }
    }

    private sealed class BackdropSkinCapture
    {
        public MainWindow owner;
        public BackgroundElement target;
        public string assetPath;

        internal bool IsOnWorkingBoard(BackgroundElement backdrop)
        {
            // Matches backdrops on the board the window is currently editing, as reported by
            // WorkingBoard.
            return backdrop.Board == this.owner.WorkingBoard();
        }

        internal SkinElementOverride Capture(LayoutElement element)
        {
            // Only the backdrop whose Id equals the target's, compared ordinally and
            // case-sensitively, gets the new image and Fill fit. Other elements are captured as
            // they are, and every override stays keyed by the element's own Id.
            LayoutElement layoutElement = element is BackgroundElement backgroundElement && string.Equals(element.Id, this.target.Id, StringComparison.Ordinal) ? backgroundElement with {
                Image = this.assetPath,
                Fit = ImageFit.Fill
            } : element;
            return CabinetSkinVisuals.Capture(layoutElement, element.Id);
        }
    }

    /// <summary>
    /// State values: -1 start, 0 waiting for the dark sprite import, 1 waiting for the lit import,
    /// -2 done. MoveNext delegates to Advance, which returns false when it has suspended and true
    /// when the method has finished.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct AddSpriteStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        public int state;
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
        public MainWindow owner;
        public bool asButton;
        private string kind;
        private MainWindow.ImportedSprite darkSprite;
        private System.Runtime.CompilerServices.TaskAwaiter<MainWindow.ImportedSprite> awaiter;

        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            try
            {
                // A false return means a continuation is registered, so neither SetResult nor any
                // clearing may happen yet.
                if (!this.Advance())
                {
                    return;
                }
            }
            catch (System.Exception exception)
            {
                this.state = -2;
                // kind and darkSprite are cleared on both finishing paths so the finished machine
                // holds no sprite references.
                this.kind = null;
                this.darkSprite = null;
                this.builder.SetException(exception);
                return;
            }

            this.state = -2;
            this.kind = null;
            this.darkSprite = null;
            this.builder.SetResult();
        }

        private bool Advance()
        {
            MainWindow mainWindow = this.owner;
            System.Runtime.CompilerServices.TaskAwaiter<MainWindow.ImportedSprite> pending = default;
            bool litPending = false;
            // Resuming after the lit import: litPending makes the code below read the lit result
            // and skip the dark sprite steps.
            if (this.state == 1)
            {
                pending = this.awaiter;
                this.awaiter = default;
                this.state = -1;
                litPending = true;
            }
            else
            {
                if (this.state == 0)
                {
                    pending = this.awaiter;
                    this.awaiter = default;
                    this.state = -1;
                }
                else
                {
                    // Without Edit Mode and a model there is nothing to insert into, so the method
                    // finishes after showing the hint.
                    if (!mainWindow._editMode || mainWindow._editModel == null)
                    {
                        mainWindow.SetStatus("Enter Edit Mode to add sprites.");
                        return true;
                    }

                    // kind is reused in both picker prompts and in the final status message.
                    this.kind = this.asButton ? "button" : "lamp";
                    string path = mainWindow.PickSpriteFile("Choose the dark " + this.kind + " sprite (as the cabinet looks unlit)");
                    if (path == null)
                    {
                        return true;
                    }

                    pending = mainWindow.ImportKeyedSpriteAsync(path).GetAwaiter();
                    if (!pending.IsCompleted)
                    {
                        this.state = 0;
                        this.awaiter = pending;
                        this.builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                        return false;
                    }
                }

                this.darkSprite = pending.GetResult();
                // A null dark sprite, for example from a failed import, ends the add without
                // creating anything.
                if (this.darkSprite == null)
                {
                    return true;
                }

                string litPath = mainWindow.PickSpriteFile("Choose the lit " + this.kind + " sprite, or cancel to go without one");
                // Cancelling the lit picker is allowed: litPending stays false and the element
                // gets no lit image.
                if (litPath != null)
                {
                    pending = mainWindow.ImportKeyedSpriteAsync(litPath).GetAwaiter();
                    if (!pending.IsCompleted)
                    {
                        this.state = 1;
                        this.awaiter = pending;
                        this.builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                        return false;
                    }

                    litPending = true;
                }
            }

            MainWindow.ImportedSprite litSprite = null;
            if (litPending)
            {
                litSprite = pending.GetResult();
                // If a lit file was picked but its import returned null, the whole add is
                // abandoned even though the dark sprite succeeded.
                if (litSprite == null)
                {
                    return true;
                }
            }

            mainWindow.RefreshLayoutArtwork();
            // The dark sprite is scaled down to fit the canvas and never enlarged. A 2000x400
            // sprite on a 1000x800 canvas gets min(1, 0.5, 2) = 0.5, giving 1000x200.
            double scale = Math.Min(1.0, Math.Min(mainWindow._editModel.CanvasWidth / this.darkSprite.Width, mainWindow._editModel.CanvasHeight / this.darkSprite.Height));
            // Each side is at least 8, so a very thin sprite still leaves an element that can be
            // grabbed.
            double width = Math.Max(8.0, this.darkSprite.Width * scale);
            double height = Math.Max(8.0, this.darkSprite.Height * scale);
            Dalvidex.Layout.LayoutElement layoutElement;
            if (!this.asButton)
            {
                double? bloomRadius;
                if (litSprite != null)
                {
                    bloomRadius = null;
                }
                else
                {
                    // A bloom radius is set only when there is no lit image: half the smaller
                    // side, clamped to 6 to 32. A 40x100 element gets 20, and a 10x10 element gets
                    // 6.
                    bloomRadius = Math.Clamp(Math.Min(width, height) / 2.0, 6.0, 32.0);
                }

                // Lamp stays empty until it is chosen in the properties dock, as the status
                // message tells the user.
                layoutElement = new LampElement {
                    Id = ElementId.New(),
                    Name = "Lamp sprite",
                    Lamp = string.Empty,
                    Image = this.darkSprite.AssetPath,
                    LitImage = litSprite?.AssetPath,
                    Width = width,
                    Height = height,
                    Board = mainWindow.WorkingBoard(),
                    BloomRadius = bloomRadius
                };
            }
            else
            {
                // Input stays empty in the same way, until a switch is chosen in the dock.
                layoutElement = new ButtonElement {
                    Id = ElementId.New(),
                    Name = "Button sprite",
                    Input = string.Empty,
                    Image = this.darkSprite.AssetPath,
                    LitImage = litSprite?.AssetPath,
                    Width = width,
                    Height = height,
                    Board = mainWindow.WorkingBoard()
                };
            }

            // The element is centred on the viewport by offsetting its top-left corner by half its
            // size. The centred-insert repeat tracking is reset because this insert gives an
            // explicit position.
            Windows.Foundation.Point centre = mainWindow.ViewportCentre();
            mainWindow._lastCentredInsertKind = null;
            mainWindow._centredInsertRepeat = 0;
            mainWindow.InsertAt(layoutElement, centre.X - width / 2.0, centre.Y - height / 2.0, false);
            mainWindow.SetStatus($"Added a {this.kind} from {(litSprite == null ? "one sprite" : "dark and lit sprites")}. " + MainWindow.KeyingNote(this.darkSprite, litSprite) + " " + (this.asButton ? "Choose which switch it closes in the properties dock." : "Choose which lamp lights it in the properties dock."));
            return true;
        }

        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            this.builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Resolves to true only when the primary button closes the dialog; Cancel or any other close
    /// resolves to false.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ConfirmStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        public int state;
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool> builder;
        public string title;
        public string message;
        public string primary;
        public MainWindow owner;
        private System.Runtime.CompilerServices.TaskAwaiter<ContentDialogResult> awaiter;

        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            int num = this.state;
            MainWindow mainWindow = this.owner;
            bool confirmed;
            {
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter<ContentDialogResult> awaiter;
                    if (num != 0)
                    {
                        ContentDialog contentDialog = new ContentDialog {
                            Title = title,
                            Content = message,
                            PrimaryButtonText = primary,
                            CloseButtonText = "Cancel",
                            DefaultButton = ContentDialogButton.Close
                        };
                        // A WinUI 3 ContentDialog needs a XamlRoot before ShowAsync, so it borrows
                        // the one from the window's root grid.
                        contentDialog.XamlRoot = mainWindow.RootGrid.XamlRoot;
                        awaiter = contentDialog.ShowAsync().GetAwaiter();
                        // While the dialog is open the machine stores its awaiter with state 0 and
                        // returns; the builder resumes it when the dialog closes.
                        if (!awaiter.IsCompleted)
                        {
                            int suspended = 0;
                            num = suspended;
                            this.state = suspended;
                            this.awaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.awaiter;
                        this.awaiter = default;
                        int num2 = -1;
                        num = num2;
                        this.state = num2;
                    }

                    ContentDialogResult result = awaiter.GetResult();
                    // Only ContentDialogResult.Primary counts as confirmation; None, from Cancel
                    // or Escape, gives false.
                    confirmed = result == ContentDialogResult.Primary;
                }
                catch (System.Exception exception)
                {
                    // A failure while showing the dialog faults the task with state -2 instead of
                    // returning false.
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }

                this.state = -2;
                this.builder.SetResult(confirmed);
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            this.builder.SetStateMachine(stateMachine);
        }
    }
}
