/*
 * Nested helper classes that keep per-flyout or per-element state (element ids, controls,
 * callbacks) so that UI event handlers can push edits back through the window. The lamp picker
 * combines a text filter, a lit-only filter and a poll timer. While the flyout is open, each tick
 * reads lamp states, refreshes the rows and feeds the learn ranking. The extract, shortcut, colour
 * and property classes all write through the owner's Commit or CommitBounds, which take an element
 * id and a transform that builds a new record with `with`. Shortcut capture shares the owner's
 * _capturingChord flag, so only one capture runs at a time across all scopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Lamp picker flyout: search filter, identify and learn toggles,
    /// and the live lamp-state refresh.</summary>
    private sealed partial class LampPickerScope
    {
        /// <summary>
        /// Named rows are collapsed outright when they miss the query or, with lit-only on, are
        /// unlit. The count of shown rows decides whether the empty message appears. Matrix cells
        /// are never hidden and ignore lit-only; a miss only dims them to 0.25 opacity, which keeps
        /// the grid layout fixed.
        /// </summary>
        internal void ApplyFilter()
        {
            string query = search.Text;
            bool litOnly = showLit.IsChecked.GetValueOrDefault();
            int shown = 0;
            foreach (NamedLampPickerRow row in namedRows)
            {
                bool match = LampSearchFilter.Matches(query, row.Slug, row.DisplayName, row.MatrixRow, row.MatrixColumn) && (!litOnly || row.Lit);
                row.Container.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match)
                    shown++;
            }
            // The message text is set on every pass, so it already matches the lit-only state
            // whenever it becomes visible.
            namedEmpty.Text = litOnly ? "No lit lamps match." : "No named lamps match.";
            namedEmpty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (MatrixLampCell cell in matrixCells)
            {
                // A cell with no slug can only match by its row and column address. A named cell
                // with no display name falls back to its slug for text matching.
                bool match = cell.Slug == null
                    ? LampSearchFilter.MatchesAddress(query, cell.Row, cell.Column)
                    : LampSearchFilter.Matches(query, cell.Slug, cell.DisplayName ?? cell.Slug, cell.Row, cell.Column);
                cell.Cell.Opacity = match ? 1d : 0.25;
            }
        }

        /// <summary>
        /// Search, checking and unchecking all re-run the full filter, because the checkbox raises
        /// separate events for each state.
        /// </summary>
        internal void OnSearchChanged(object sender, TextChangedEventArgs args) => ApplyFilter();

        internal void OnShowLitChecked(object sender, RoutedEventArgs args) => ApplyFilter();

        internal void OnShowLitUnchecked(object sender, RoutedEventArgs args) => ApplyFilter();

        /// <summary>
        /// Switching on asks the owner to start identify for this picker's element; switching off stops
        /// it. Closing the flyout also stops it.
        /// </summary>
        internal void OnIdentifyToggled(object sender, RoutedEventArgs args)
        {
            if (identify.IsOn)
            {
                owner.StartLampIdentify(elementId);
                return;
            }
            owner.StopLampIdentify();
        }

        /// <summary>
        /// The list is rebuilt from scratch on each call from the ranking's top eight entries, so
        /// any earlier rows are discarded rather than updated.
        /// </summary>
        internal void RenderLearned()
        {
            learnList.Children.Clear();
            foreach (LampLearnEntry entry in learnRanking.Top(8))
            {
                TextBlock label = new TextBlock
                {
                    Text = owner.LampLabel(entry.Slug, board),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                TextBlock hits = new TextBlock
                {
                    Text = $"x{entry.Hits}",
                    VerticalAlignment = VerticalAlignment.Center,
                    Style = (Style)Application.Current.Resources["CaptionStyle"],
                };
                ToolTipService.SetToolTip(hits, $"Changed state {entry.Hits} time(s) while watching.");
                Button bind = new Button { Content = "Bind" };
                string chosen = entry.Slug;
                // Bind passes this row's slug to pick and then closes the flyout, so binding from
                // the learn list ends the picker session.
                bind.Click += (_, _) =>
                {
                    pick(chosen);
                    flyout.Hide();
                };
                // The label column takes the remaining width and trims with an ellipsis, while the
                // hit count and button columns size to their content.
                Grid row = new Grid { ColumnSpacing = 6d };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(label);
                Grid.SetColumn(hits, 1);
                row.Children.Add(hits);
                Grid.SetColumn(bind, 2);
                row.Children.Add(bind);
                learnList.Children.Add(row);
            }
        }

        /// <summary>
        /// Turning learn on resets the ranking and clears the list, so counts cover only this
        /// watching session. Turning it off changes only the status text, so the last results stay
        /// listed and can still be bound.
        /// </summary>
        internal void OnLearnToggled(object sender, RoutedEventArgs args)
        {
            if (learn.IsOn)
            {
                learnRanking.Reset();
                learnList.Children.Clear();
                learnStatus.Text = LearnWatchingText;
                return;
            }
            learnStatus.Text = LearnIdleText;
        }

        /// <summary>
        /// When lamp states cannot be read, the tick does nothing. The filter is re-run only under
        /// lit-only, since only then can a change in lit state alter what is visible. The learn
        /// list is redrawn only when Observe reports more than zero.
        /// </summary>
        internal void OnTimerTick(DispatcherQueueTimer sender, object args)
        {
            if (!owner.TryGetLampStates(board, out IReadOnlyList<uint> matrix, out IReadOnlyDictionary<string, bool> named))
                return;
            owner.RefreshLampPicker(namedRows, matrixCells, matrix, named);
            if (showLit.IsChecked.GetValueOrDefault())
                ApplyFilter();
            if (learn.IsOn && learnRanking.Observe(named) > 0)
                RenderLearned();
        }

        /// <summary>
        /// Refreshing on open shows current states at once instead of after the first tick. The
        /// timer then runs only while the flyout is open.
        /// </summary>
        internal void OnFlyoutOpened(object sender, object args)
        {
            if (owner.TryGetLampStates(board, out IReadOnlyList<uint> matrix, out IReadOnlyDictionary<string, bool> named))
                owner.RefreshLampPicker(namedRows, matrixCells, matrix, named);
            search.Focus(FocusState.Programmatic);
            timer.Start();
        }

        internal void OnFlyoutClosed(object sender, object args)
        {
            timer.Stop();
            owner.StopLampIdentify();
        }
    }

    /// <summary>Extract menu: one sub-menu per slot group, filled under the
    /// element or inside a drawn box.</summary>
    private sealed class ExtractMenuScope
    {
        public MainWindow owner = null!;
        public string id = null!;
        public Func<LayoutElement, ExtractSlots, string, LayoutElement> apply = null!;
        public MenuFlyout flyout = null!;

        /// <summary>
        /// Every slot group gets a sub-menu, even when disabled, so the menu shape stays fixed.
        /// "Under this element" fills with a null box. "Draw a box..." defers the fill through a
        /// PendingExtract, which carries the lower-cased label and a callback that receives the
        /// drawn box.
        /// </summary>
        internal void AddSlotMenu(ExtractSlots slots, string label, bool enabled)
        {
            MenuFlyoutSubItem item = new MenuFlyoutSubItem { Text = label, IsEnabled = enabled };
            MenuFlyoutItem under = new MenuFlyoutItem { Text = "Under this element" };
            under.Click += (_, _) => owner.ReExtractElementAsync(id, null, slots, apply);
            item.Items.Add(under);
            MenuFlyoutItem draw = new MenuFlyoutItem { Text = "Draw a box..." };
            draw.Click += (_, _) => owner.BeginPendingExtract(new PendingExtract(label.ToLowerInvariant(),
                box => owner.ReExtractElementAsync(id, box, slots, apply)));
            item.Items.Add(draw);
            flyout.Items.Add(item);
        }
    }

    private sealed class ExtractApplyScope
    {
        public List<(ExtractSlots, string)> cut = null!;
        public Func<LayoutElement, ExtractSlots, string, LayoutElement> apply = null!;
        public ElementBounds placed;
        public PhotoAnchor anchor;

        /// <summary>
        /// Each (slots, label) pair is folded through apply in list order, so each step sees the
        /// previous result; two cuts give apply(apply(e, s1, l1), s2, l2). The anchor and the
        /// placed bounds come last, so they override any position those steps set.
        /// </summary>
        internal LayoutElement Apply(LayoutElement element)
        {
            foreach ((ExtractSlots slots, string label) in cut)
                element = apply(element, slots, label);
            return placed.ApplyTo(element with { PhotoAnchor = anchor });
        }
    }

    private sealed class SkinFilter
    {
        public Guid active;

        /// <summary>
        /// True for every skin except the one whose id equals active.
        /// </summary>
        internal bool IsInactive(CabinetSkin skin) => skin.Id != active;
    }

    private sealed class StyleNameValidation
    {
        public TextBox name = null!;
        public TextBlock validation = null!;
        public MainWindow owner = null!;

        /// <summary>
        /// Only the primary button is checked. Cancelling the close keeps the dialog open with the
        /// message shown. The name is trimmed and compared without case, so "Neon " is rejected
        /// when a skin named "neon" exists.
        /// </summary>
        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (args.Result != ContentDialogResult.Primary)
                return;
            string proposed = name.Text.Trim();
            if (proposed.Length == 0)
            {
                validation.Text = "Enter a name for the imported style.";
                args.Cancel = true;
                return;
            }
            if (owner._editModel.ToManifest().Skins.Any(skin => string.Equals(skin.Name, proposed, StringComparison.OrdinalIgnoreCase)))
            {
                validation.Text = "That style name is already in use.";
                args.Cancel = true;
            }
        }
    }

    /// <summary>Keyboard shortcut capture for one element.</summary>
    private sealed class ChordCaptureScope
    {
        public MainWindow owner = null!;
        public Button capture = null!;
        public string id = null!;
        public Action<KeyChord?> commit = null!;
        public TextBlock display = null!;

        internal void EndCapture()
        {
            // The flag lives on the owner, so ending any scope's capture frees capturing for every
            // element.
            owner._capturingChord = false;
            capture.Content = "Capture...";
        }

        internal void OnCaptureClick(object sender, RoutedEventArgs args)
        {
            // A second click while any capture is running is ignored, which keeps a single capture
            // active.
            if (owner._capturingChord)
                return;
            owner._capturingChord = true;
            capture.Content = "Press a key (Esc cancels)";
            // Focus is moved to the button so that the next key press reaches OnCaptureKeyDown.
            capture.Focus(FocusState.Programmatic);
        }

        internal void OnCaptureKeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (!owner._capturingChord)
                return;
            int mods = HeldModifiers();
            // Classify receives the key, the held modifiers and a conflict lookup. An Ignored
            // outcome leaves the event unhandled and the capture still waiting.
            KeyChordCaptureOutcome outcome = KeyChordRules.Classify((int)args.Key, mods, FindConflictLabel, out KeyChord chord, out string holder);
            if (outcome == KeyChordCaptureOutcome.Ignored)
                return;
            // Marking the event handled stops the captured key from also acting elsewhere in the
            // window.
            args.Handled = true;
            switch (outcome)
            {
                case KeyChordCaptureOutcome.Cancelled:
                    owner.SetStatus("Shortcut unchanged.");
                    break;
                case KeyChordCaptureOutcome.Reserved:
                    owner.SetStatus(string.Concat(KeyChordRules.Describe((int)args.Key, mods), " is one DALVIDEX uses itself, so a layout cannot take it."));
                    break;
                case KeyChordCaptureOutcome.Conflict:
                    owner.SetStatus($"{KeyChordRules.Describe((int)args.Key, mods)} already presses '{holder}'.");
                    break;
                default:
                    commit(chord);
                    display.Text = KeyChordRules.Describe(chord);
                    owner.SetStatus(string.Concat("Shortcut set to ", display.Text, "."));
                    break;
            }
            // Every outcome except Ignored ends the capture, but only the default branch commits a
            // chord.
            EndCapture();
        }

        internal string? FindConflictLabel(int key, int mods)
        {
            // When there is no edit model, an empty element list is used, so nothing can conflict
            // and the method returns null.
            LayoutElement? conflict = KeyChordRules.FindConflict(owner._editModel?.Elements ?? Array.Empty<LayoutElement>(), id, key, mods);
            if (conflict is null)
                return null;
            return ElementDescription.Label(conflict);
        }

        /// <summary>
        /// Losing focus ends the capture without committing, which acts as a cancel.
        /// </summary>
        internal void OnCaptureLostFocus(object sender, RoutedEventArgs args) => EndCapture();

        /// <summary>
        /// Clearing commits a null chord and ends any capture in progress.
        /// </summary>
        internal void OnClearClick(object sender, RoutedEventArgs args)
        {
            KeyChord? cleared = null;
            commit(cleared);
            display.Text = KeyChordRules.Describe(cleared);
            owner.SetStatus("Shortcut cleared.");
            EndCapture();
        }
    }

    /// <summary>Common element properties: name, bounds, hidden and locked.</summary>
    private sealed class ElementPropertyCommits
    {
        public MainWindow owner = null!;
        public string id = null!;

        /// <summary>
        /// An empty name is stored as null by NullIfEmpty.
        /// </summary>
        internal void CommitName(string? text) =>
            owner.Commit<LayoutElement>(id, source => source with { Name = NullIfEmpty(text) });

        internal void CommitX(double value) =>
            owner.CommitBounds(id, box => box with { X = value });

        internal void CommitY(double value) =>
            owner.CommitBounds(id, box => box with { Y = value });

        /// <summary>
        /// Width and height are clamped at zero. X and Y are not clamped and may be negative.
        /// </summary>
        internal void CommitWidth(double value) =>
            owner.CommitBounds(id, box => box with { Width = Math.Max(0d, value) });

        internal void CommitHeight(double value) =>
            owner.CommitBounds(id, box => box with { Height = Math.Max(0d, value) });

        internal void CommitHidden(bool on) => owner.SetElementHidden(id, on);

        internal void CommitLocked(bool on) => owner.SetElementLock(id, on);
    }

    /// <summary>A colour text box with its swatch and picker.</summary>
    private sealed class ColourBoxScope
    {
        public MainWindow owner = null!;
        public TextBox box = null!;
        public string original = null!;
        public Action<string> commit = null!;
        public ColorPicker picker = null!;
        public Rectangle swatch = null!;

        /// <summary>
        /// Skipped while the owner's _suppressPropertyDock flag is set. The text is committed only
        /// when it differs from the last committed value. Updating original first means later
        /// closes or focus losses do not commit the same text again.
        /// </summary>
        internal void CommitIfChanged()
        {
            if (owner._suppressPropertyDock || box.Text == original)
                return;
            original = box.Text;
            commit(box.Text);
        }

        internal void OnPickerOpening(object sender, object args)
        {
            picker.Color = SwatchColour(box.Text);
        }

        internal void OnPickerColourChanged(ColorPicker sender, ColorChangedEventArgs args)
        {
            // The picker writes #AARRGGBB text and updates the swatch at once; opaque red becomes
            // "#FFFF0000". The commit waits until the picker closes.
            box.Text = $"#{args.NewColor.A:X2}{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";
            swatch.Fill = new SolidColorBrush(args.NewColor);
        }

        internal void OnPickerClosed(object sender, object args) => CommitIfChanged();

        internal void OnBoxLostFocus(object sender, RoutedEventArgs args)
        {
            // The swatch is refreshed from whatever was typed before the possible commit.
            swatch.Fill = SwatchBrush(box.Text);
            CommitIfChanged();
        }
    }

    /// <summary>Reel window properties.</summary>
    private sealed class ReelWindowCommits
    {
        public MainWindow owner = null!;
        public string id = null!;

        internal void OnSymbolsInViewChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            // A NaN value, which a NumberBox reports when it is emptied, is ignored rather than
            // committed.
            if (owner._suppressPropertyDock || double.IsNaN(args.NewValue))
                return;
            double snapped = ReelWindowElement.SnapSymbolsInView(args.NewValue);
            // The snapped value is stored as is, except that 3 is stored as null.
            owner.Commit<ReelWindowElement>(id, source => source with { SymbolsInView = snapped != 3d ? snapped : null });
        }

        internal void OnFitToWinLine(object sender, RoutedEventArgs args)
        {
            // Y and Height are recomputed from the reel's current box and its symbols in view;
            // Width is passed in but kept.
            owner.Commit<ReelWindowElement>(id, source =>
            {
                (double y, double height) = ReelWindowFit.FitBoxHoldingWinLine(source.Y, source.Height, source.Width, source.SymbolsInViewOrDefault);
                return source with { Y = y, Height = height };
            });
            // The dock is refreshed because the new Y and Height were set outside its input boxes.
            owner.UpdatePropertyDock();
        }
    }

    private sealed class ReelIndexScope
    {
        public int reelIndex;
        public string id = null!;

        /// <summary>
        /// Matches a reel with the same index but a different id. Ids are compared ordinally, so
        /// case counts.
        /// </summary>
        internal bool IsOtherReelAtIndex(ReelWindowElement reel) =>
            reel.ReelIndex == reelIndex && !string.Equals(reel.Id, id, StringComparison.Ordinal);

        internal LayoutElement ApplyIndex(ReelWindowElement source) => source with { ReelIndex = reelIndex };
    }

    /// <summary>LED display properties.</summary>
    private sealed class LedDisplayCommits
    {
        public MainWindow owner = null!;
        public string id = null!;

        internal void CommitDigits(int value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { Digits = value });

        internal void CommitDigitOffset(int value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { DigitOffset = value });

        /// <summary>
        /// Zero or a negative count is stored as null.
        /// </summary>
        internal void CommitDigitCount(int value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { DigitCount = value > 0 ? value : null });

        /// <summary>
        /// A null placeholder is stored as an empty string, never null.
        /// </summary>
        internal void CommitPlaceholder(string value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { Placeholder = value ?? string.Empty });

        /// <summary>
        /// The font size has a floor of 1; for example, 0.5 is stored as 1.
        /// </summary>
        internal void CommitFontSize(double value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { FontSize = Math.Max(1d, value) });

        internal void CommitFontFamily(string value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { FontFamily = NullIfEmpty(value) });

        internal void CommitCharacterSpacing(int value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { CharacterSpacing = value });

        /// <summary>
        /// An empty colour string is stored as null, as are the border and glow colours.
        /// </summary>
        internal void CommitGlassColour(string value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { GlassColour = NullIfEmpty(value) });

        internal void CommitBorderColour(string value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { BorderColour = NullIfEmpty(value) });

        internal void CommitGlowColour(string value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { GlowColour = NullIfEmpty(value) });

        /// <summary>
        /// The corner radius has a floor of zero.
        /// </summary>
        internal void CommitCornerRadius(double value) =>
            owner.Commit<LedDisplayElement>(id, source => source with { CornerRadius = Math.Max(0d, value) });
    }
}
