/*
 * Keeps the window's title, mode label and close prompt in step with unsaved layout edits, and
 * builds the property dock that turns control edits into undoable layout changes. MarkDirty and
 * MarkSaved own the dirty and autosave flags that the title star, edit menu and closing handler
 * all read. UpdatePropertyDock rebuilds the dock for the primary selection, and each row builder
 * wires a control's change event to a callback that ends in Commit. Commit replaces the element,
 * or rewrites the manifest through the active skin, then pushes an undo action, marks the layout
 * dirty and redraws. The shared _suppressPropertyDock flag is held while controls are filled in
 * from code, so the change events those assignments raise are not taken as user edits.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Threading.Channels;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Rendering;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the mode label only in edit mode; leaving edit mode clears the label but leaves the
    /// status line as it was.
    /// </summary>
    private void UpdateModeIndicator()
    {
        ModeText.Text = _editMode ? "EDIT MODE" : string.Empty;
        if (_editMode)
        {
            SetStatus("Editing the layout. Click an element to select it; F2 returns to play.");
        }
    }

    private void MarkDirty()
    {
        // The autosave request is raised on every edit, even when the layout is already dirty, so
        // each later change asks for another autosave.
        _autosavePending = true;
        // Title and edit menu depend only on the dirty flag, so they are refreshed just on the
        // clean-to-dirty change.
        if (_dirty)
        {
            return;
        }

        _dirty = true;
        UpdateTitle();
        UpdateEditMenuState();
    }

    private void MarkSaved()
    {
        _dirty = false;
        _autosavePending = false;
        UpdateTitle();
        UpdateEditMenuState();
    }

    private void UpdateTitle()
    {
        // With a machine open, the model's non-empty name wins over the host profile's name; with
        // none open the name is empty. For example, a dirty layout named "Club" gives "DALVIDEX -
        // Club*", while no open machine gives plain "DALVIDEX" with no star.
        var name = _machineOpen ? _editModel?.Name is { Length: > 0 } n ? n : _host.Profile.Name : string.Empty;
        var star = _dirty ? "*" : string.Empty;
        var title = name.Length == 0 ? "DALVIDEX" : "DALVIDEX - " + name + star;
        Title = title;
        // The custom title bar text is updated only when that control exists.
        if (TitleBarText is not null)
        {
            TitleBarText.Text = title;
        }
    }

    /// <summary>
    /// The handler must set Cancel before it returns, so a dirty close is always cancelled first
    /// and the prompt runs afterwards without being awaited.
    /// </summary>
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeConfirmed || !_dirty)
        {
            return;
        }

        args.Cancel = true;
        ConfirmCloseAsync();
    }

    private async Task ConfirmCloseAsync()
    {
        // A false result from the prompt leaves the window open and the layout still dirty.
        if (!await PromptToSaveAsync(
                "Save the layout before closing?",
                "The cabinet's face has been changed since it was last saved.\n\nThis is the layout, not the machine's credit, meters or memory: those are kept either way."))
        {
            return;
        }

        // The flag is set before Close so that the Closing handler, raised again by this call,
        // lets the close through.
        _closeConfirmed = true;
        Close();
    }

    /// <summary>
    /// Builds editing controls for the selected element.
    /// </summary>
    private void UpdatePropertyDock()
    {
        // Setting Value, IsChecked or SelectedItem on the new controls can raise their change
        // events; the flag makes those handlers ignore them, and the finally block clears it even
        // on the early return below.
        _suppressPropertyDock = true;
        try
        {
            PropertyHost.Children.Clear();
            // These fields are cleared so RefreshPropertyDockValues cannot write into boxes that
            // have left the dock; they stay null when nothing is selected.
            _xBox = _yBox = _widthBox = _heightBox = null;
            PropertyDockHeader.Text = "PROPERTIES - " + ActiveStyleName.ToUpperInvariant();

            var selected = PrimarySelection;
            // A null primary selection covers both an empty selection and a multiple one, which
            // the caption tells apart by count.
            if (selected is null)
            {
                PropertyHost.Children.Add(new TextBlock
                {
                    Text = _selected.Count > 1
                        ? $"{_selected.Count} elements selected."
                        : "Nothing selected.",
                    Style = (Style)Application.Current.Resources["CaptionStyle"],
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }

            // The dock shows the element after ResolveActiveElement, the same form Commit
            // transforms, so the row values match what an edit will change.
            var element = ResolveActiveElement(selected);
            // Callbacks capture only the id; Commit looks the element up again when an edit
            // arrives, so each edit applies to the current element rather than to this snapshot.
            var id = element.Id;
            PropertyHost.Children.Add(new TextBlock
            {
                Text = ElementDescription.Kind(element),
                Style = (Style)Application.Current.Resources["SectionHeaderStyle"],
            });
            PropertyHost.Children.Add(new TextBlock
            {
                Text = id,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            });

            // These common rows commit through Commit<LayoutElement>, so they work for every
            // element kind: a blank name is stored as null, and width and height are held at zero
            // or more.
            var commits = new ElementPropertyCommits { owner = this, id = id };
            AddTextRow("Name", element.Name, commits.CommitName);
            _xBox = AddNumberRow("X", element.X, commits.CommitX);
            _yBox = AddNumberRow("Y", element.Y, commits.CommitY);
            _widthBox = AddNumberRow("Width", element.Width, commits.CommitWidth);
            _heightBox = AddNumberRow("Height", element.Height, commits.CommitHeight);
            AddCheckRow("Hidden while playing", element.HideInViewMode, commits.CommitHidden, "Keeps the element in the layout but off the finished cabinet. Any shortcut it carries still works, so a coin slot can be invisible and still take a coin.");
            // Without an edit model the box shows unlocked, and the lock callback then does
            // nothing.
            AddCheckRow("Locked", _editModel?.IsLocked(element) ?? false, commits.CommitLocked, "A locked element cannot be selected or dragged by clicking the glass; right-click it and choose Unlock, or use the padlock in the elements list. Only the backdrop starts locked, and only where one covers the whole canvas, because it lies under everything and is easy to nudge by accident.");
            AddBoardRow(id, element);
            AddPhotoAnchorRows(id, element);
            // Kind-specific rows always follow the common ones.
            BuildTypeRows(id, element);
        }
        finally
        {
            _suppressPropertyDock = false;
        }
    }

    /// <summary>Pulls values back into the dock without rebuilding it.</summary>
    private void RefreshPropertyDockValues()
    {
        // Only the four position and size boxes are refreshed; other rows keep the values they
        // were built with until the dock is rebuilt.
        var selected = PrimarySelection;
        if (selected is null)
        {
            return;
        }

        var element = ResolveActiveElement(selected);
        // The flag stops ValueChanged from committing these values back as new edits.
        _suppressPropertyDock = true;
        try
        {
            if (_xBox is not null)
            {
                _xBox.Value = element.X;
            }

            if (_yBox is not null)
            {
                _yBox.Value = element.Y;
            }

            if (_widthBox is not null)
            {
                _widthBox.Value = element.Width;
            }

            if (_heightBox is not null)
            {
                _heightBox.Value = element.Height;
            }
        }
        finally
        {
            _suppressPropertyDock = false;
        }
    }

    /// <summary>Replaces one element and records the change on the undo stack, including
    /// the matching edit to the skin that owns it when one is active.</summary>
    private void Commit<TElement>(string id, Func<TElement, LayoutElement> transform)
        where TElement : LayoutElement
    {
        // Edits are dropped while the dock is being filled, without a model, or when the id is
        // missing or now names an element of a different kind from the one the callback was typed
        // for.
        if (_suppressPropertyDock || _editModel is not { } model || model.Find(id) is not TElement texture)
        {
            return;
        }

        if (ResolveActiveElement(texture) is not TElement element)
        {
            return;
        }

        var replacement = transform(element);
        // Records compare by value, so an edit that changes nothing, such as typing the same X
        // again, adds no undo entry and does not mark the layout dirty.
        if (replacement == element)
        {
            return;
        }

        // With a skin active, the edit is applied to a whole manifest snapshot; an unchanged
        // result records nothing, otherwise the model is reset to it and undo holds both
        // snapshots.
        if (_activeSkinId is { } skinId)
        {
            var before = model.ToManifest();
            var after = CabinetSkinVisuals.ApplyEdit(before, skinId, replacement);
            if (after == before)
            {
                return;
            }

            model.ResetTo(after);
            ReanchorAfterGesture([id]);
            _undo.Push(new ManifestReplaceAction(model, before, model.ToManifest()));
        }
        else
        {
            // Without a skin only the one element is replaced, and the undo action keeps the old
            // and new pair, the new one re-anchored at its box so the next render leaves it there.
            model.Replace(replacement);
            ReanchorAfterGesture([id]);
            _undo.Push(new ElementReplaceAction(model, [(element, model.Find(id)!)]));
        }

        // These refreshes run only after a change was really recorded; the edit menu follows last
        // so undo availability includes the new entry.
        MarkDirty();
        RenderWorkingLayout();
        RebuildElementList();
        UpdateResizeHandles();
        UpdateEditMenuState();
    }

    /// <summary>
    /// Works on the element's bounds as a value: reads them, transforms them and writes them back
    /// through ApplyTo, all as one Commit and so one undo step.
    /// </summary>
    private void CommitBounds(string id, Func<ElementBounds, ElementBounds> transform)
    {
        Commit<LayoutElement>(id, element =>
        {
            var bounds = ElementBounds.Of(element);
            return transform(bounds).ApplyTo(element);
        });
    }

    /// <summary>Hides or shows one element without moving it: "Hidden while playing".</summary>
    private void SetElementHidden(string id, bool hidden) =>
        Commit<LayoutElement>(id, element => element with { HideInViewMode = hidden });

    /// <summary>
    /// Locking goes through the model's WithLock inside Commit, so a lock change is undoable like
    /// any other edit.
    /// </summary>
    private void SetElementLock(string id, bool locked)
    {
        if (_editModel is not { } model)
        {
            return;
        }

        Commit<LayoutElement>(id, element => model.WithLock(element, locked));
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, so "  " is stored as no value; colour rows use
    /// this for the cabinet default.
    /// </summary>
    private static string? NullIfEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text;

    // ------------------------------------------------------------------
    // Row builders
    // ------------------------------------------------------------------

    private void AddTextRow(string header, string? value, Action<string?> commit)
    {
        // Remembers the last committed text so a focus change without an edit commits nothing.
        var original = value ?? string.Empty;
        var box = new TextBox { Header = header, Text = original };
        box.LostFocus += (_, _) =>
        {
            if (_suppressPropertyDock || box.Text == original)
            {
                return;
            }

            // Updated before committing, so leaving the box twice after one edit commits only
            // once.
            original = box.Text;
            commit(box.Text);
        };
        ToolTipService.SetToolTip(box, header);
        PropertyHost.Children.Add(box);
    }

    private NumberBox AddNumberRow(string header, double value, Action<double> commit)
    {
        var box = new NumberBox
        {
            Header = header,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 1,
            LargeChange = 10,
        };
        // Every accepted change commits, so each spin click becomes its own undo step.
        box.ValueChanged += (_, args) =>
        {
            // A cleared box reports NaN, which is ignored rather than committed.
            if (_suppressPropertyDock || double.IsNaN(args.NewValue))
            {
                return;
            }

            commit(args.NewValue);
        };
        PropertyHost.Children.Add(box);
        return box;
    }

    private void AddIntRow(string header, int value, Action<int> commit, int minimum = 0)
    {
        var box = new NumberBox
        {
            Header = header,
            Value = value,
            Minimum = minimum,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 1,
            LargeChange = 8,
        };
        box.ValueChanged += (_, args) =>
        {
            if (!_suppressPropertyDock && !double.IsNaN(args.NewValue))
            {
                // Math.Round uses banker's rounding here, so a typed 2.5 commits 2 and 3.5 commits
                // 4; the box's Minimum keeps values at or above the floor.
                commit((int)Math.Round(args.NewValue));
            }
        };
        PropertyHost.Children.Add(box);
    }

    private void AddCheckRow(string header, bool value, Action<bool> commit, string? tooltip = null)
    {
        // Checked and Unchecked each commit their own fixed value, so the callback always receives
        // the box's new state.
        var box = new CheckBox { Content = header, IsChecked = value };
        box.Checked += (_, _) =>
        {
            if (!_suppressPropertyDock)
            {
                commit(true);
            }
        };
        box.Unchecked += (_, _) =>
        {
            if (!_suppressPropertyDock)
            {
                commit(false);
            }
        };
        ToolTipService.SetToolTip(box, tooltip ?? header);
        PropertyHost.Children.Add(box);
    }

    private void AddComboRow<T>(string header, IEnumerable<T> items, T current, Action<T> commit)
    {
        var combo = new ComboBox
        {
            Header = header,
            ItemsSource = items.Cast<object>().ToList(),
            SelectedItem = current,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Tracks the last committed choice so re-selecting it commits nothing; a null selection
        // fails the type test and is also ignored.
        var last = current;
        combo.SelectionChanged += (_, _) =>
        {
            if (!_suppressPropertyDock && combo.SelectedItem is T chosen && !EqualityComparer<T>.Default.Equals(chosen, last))
            {
                last = chosen;
                commit(chosen);
            }
        };
        ToolTipService.SetToolTip(combo, header);
        PropertyHost.Children.Add(combo);
    }

    /// <summary>
    /// A hex text box beside a small sample and a Fluent colour picker, so a person can
    /// see what a colour looks like and pick one by mouse as well as by typing hex digits.
    /// </summary>
    private void AddColourRow(string header, string? value, Action<string?> commit)
    {
        // Last committed text, compared on focus loss exactly as in the plain text row.
        var original = value ?? string.Empty;

        var box = new TextBox { Header = header, Text = original };
        ToolTipService.SetToolTip(box, "A #AARRGGBB colour, or the name of a brush in the cabinet's theme (such as LampOnBrush) so it follows the theme. Leave blank for the cabinet default.");

        var swatch = new Rectangle
        {
            Width = 28,
            Height = 28,
            RadiusX = 3,
            RadiusY = 3,
            StrokeThickness = 1,
            Stroke = (Brush)Application.Current.Resources["PanelBorderBrush"],
            Fill = SwatchBrush(original),
        };

        var picker = new ColorPicker
        {
            IsAlphaEnabled = true,
            ColorSpectrumShape = ColorSpectrumShape.Ring,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
        };
        var flyout = new Flyout { Content = picker };

        var pick = new Button { Content = swatch, Padding = new Thickness(3), VerticalAlignment = VerticalAlignment.Bottom, Flyout = flyout };
        ToolTipService.SetToolTip(pick, "Pick a colour");

        // The picker only writes back to the row once the flyout closes.
        var suppress = false;
        flyout.Opening += (_, _) =>
        {
            suppress = true;
            // The picker opens on whatever the box currently holds, or opaque black when that does
            // not parse.
            picker.Color = SwatchColour(box.Text);
            suppress = false;
        };
        picker.ColorChanged += (_, args) =>
        {
            if (suppress)
            {
                return;
            }

            // Writes hex with alpha first, so opaque red becomes #FFFF0000.
            swatch.Fill = new SolidColorBrush(args.NewColor);
            box.Text = $"#{args.NewColor.A:X2}{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";
        };
        // Commits the box text on every close; when the colour is unchanged the element is
        // unchanged, and Commit's equality check drops it.
        flyout.Closed += (_, _) => commit(box.Text);

        box.LostFocus += (_, _) =>
        {
            if (!_suppressPropertyDock && box.Text != original)
            {
                original = box.Text;
                // A value that fails to parse leaves the swatch showing its previous colour, but
                // the text is still committed.
                try
                {
                    swatch.Fill = LayoutBrushes.ResolveOrNull(box.Text) ?? swatch.Fill;
                }
                catch
                {
                    // Half-typed hex stays neutral until it parses.
                }

                commit(box.Text);
            }
        };

        // Row: the text box wins spare width and the picker keeps a constant size, so the
        // panel never reflows when one column's contents are wider than another's.
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(pick, 1);
        row.Children.Add(box);
        row.Children.Add(pick);
        PropertyHost.Children.Add(row);
    }

    /// <summary>A value worth recording but not editable here.</summary>
    private void AddFixedRow(string header, string value, string reason)
    {
        // Read-only, with the reason given both as a tooltip and as a caption under the box.
        var box = new TextBox { Header = header, Text = value, IsReadOnly = true };
        ToolTipService.SetToolTip(box, reason);
        PropertyHost.Children.Add(box);
        PropertyHost.Children.Add(new TextBlock
        {
            Text = reason,
            Style = (Style)Application.Current.Resources["CaptionStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
    }

    private void AddCaption(string text)
    {
        PropertyHost.Children.Add(new TextBlock
        {
            Text = text,
            Style = (Style)Application.Current.Resources["CaptionStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
    }

    private void AddControlRow(string header, FrameworkElement control)
    {
        PropertyHost.Children.Add(new TextBlock
        {
            Text = header,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            Margin = new Thickness(0, 4, 0, 0),
        });
        PropertyHost.Children.Add(control);
    }

    /// <summary>A swatch drawn from a #AARRGGBB value or a theme brush name, empty when neither parses.</summary>
    private static SolidColorBrush SwatchBrush(string? value)
    {
        // Only format and missing-key failures fall back to transparent; any other exception
        // reaches the caller.
        try
        {
            return LayoutBrushes.ResolveOrNull(value) ?? new SolidColorBrush(Colors.Transparent);
        }
        catch (Exception exception) when (exception is FormatException or KeyNotFoundException)
        {
            return new SolidColorBrush(Colors.Transparent);
        }
    }

    /// <summary>The colour a half-typed value starts the picker from; black when nothing parses.</summary>
    private static Color SwatchColour(string? value)
    {
        var brush = SwatchBrush(value);
        // Zero alpha is taken as nothing parsed, so a fully transparent colour also opens the
        // picker at opaque black.
        return brush.Color.A == 0 ? Color.FromArgb(255, 0, 0, 0) : brush.Color;
    }

    private void BuildTypeRows(string id, LayoutElement element)
    {
        // Element kinds with no case here get only the common rows.
        switch (element)
        {
            case BackgroundElement background:
                BuildBackgroundRows(id, background);
                break;
            case StaticImageElement image:
                BuildImageRows(id, image);
                break;
            case GlassOverlayElement glass:
                BuildGlassOverlayRows(id, glass);
                break;
            case TextLabelElement label:
                BuildTextRows(id, label);
                break;
            case LampElement lamp:
                BuildLampRows(id, lamp);
                break;
            case ButtonElement button:
                BuildButtonRows(id, button);
                break;
            case ReelWindowElement reels:
                BuildReelRows(id, reels);
                break;
            case VfdDisplayElement vfd:
                BuildVfdRows(id, vfd);
                break;
            case LedDisplayElement led:
                BuildLedRows(id, led);
                break;
            case MoneyReadoutElement readout:
                BuildMoneyReadoutRows(id, readout);
                break;
            case PayoutChuteElement chute:
                BuildPayoutChuteRows(id, chute);
                break;
            case WinPlanElement plan:
                BuildWinPlanRows(id, plan);
                break;
            case VideoDisplayElement video:
                BuildVideoDisplayRows(id, video);
                break;
            default:
                break;
        }
    }

    private void BuildBackgroundRows(string id, BackgroundElement element)
    {
        // A blank fill is stored as null, leaving the colour to the cabinet default.
        AddColourRow("Fill", element.Colour, value => Commit(id, (BackgroundElement e) =>
            e with { Colour = NullIfEmpty(value) }));
        AddArtworkRows(id, element.Image, element.Fit, fit =>
            Commit(id, (BackgroundElement e) => e with { Fit = fit }));
        // The lit photo is a separate artwork slot: LitBackdrop writes the chosen path, or null on
        // clear, into LitImage.
        AddArtworkSlotRow("Lit photo (for cutting sprites)", element.LitImage,
            () => ChangeArtworkSlot(id, LitBackdrop),
            () => ClearArtworkSlot(id, LitBackdrop, "Lit photo cleared. Sprites already cut from it are unaffected; it is the cutting that stops."),
            "The same cabinet photographed with its lamps on. Never drawn: it is what the lit sprites are cut out of.");
        AddCaption("Shoot it from the same place with the same lens, so a rectangle names the same pixels in both. Clear it once the face is finished and the bundle loses a second full-size photograph.");
    }

    /// <summary>
    /// Returns any non-background element unchanged, so the slot setter only ever alters backdrops.
    /// </summary>
    private static LayoutElement LitBackdrop(LayoutElement element, string? path) =>
        element is BackgroundElement background ? background with { LitImage = path } : element;

    private void BuildImageRows(string id, StaticImageElement element)
    {
        AddArtworkRows(id, element.Image, element.Fit, fit =>
            Commit(id, (StaticImageElement e) => e with { Fit = fit }));
    }

    private void BuildGlassOverlayRows(string id, GlassOverlayElement element)
    {
        AddArtworkRows(id, element.Image, element.Fit, fit =>
            Commit(id, (GlassOverlayElement e) => e with { Fit = fit }));
        // Opacity is committed through the same typed path as Fit, so each change is its own undo
        // step.
        AddOpacityRow(element.Opacity, value =>
            Commit(id, (GlassOverlayElement e) => e with { Opacity = value }));
        AddCaption("Drawn over the face and never clickable, so a reflection cannot swallow a button press. Send it to the front with Arrange to lay it over everything.");
    }
}
