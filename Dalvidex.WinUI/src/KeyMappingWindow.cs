/*
 * Shows one row per button entry, with its name, its binding text, its current chord and Capture
 * and Clear buttons, and records a shortcut from the keys pressed while that row's Capture button
 * has focus. All of a row's handlers share one capturing flag. Each key press is sorted by
 * KeyChordRules.Classify into no change, cancel, reserved, replace or accept. Taking a chord that
 * another entry holds needs the user's confirmation, and then both entries' Chord values and row
 * text change before the apply callback is told. The status line reports each result and reminds
 * the user to save.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Dalvidex.Editing;
using Dalvidex.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalvidex.WinUI;

/// <summary>
/// Chord is the only mutable member; it changes on capture, on clear, or when another entry takes
/// its chord. With no equality override, entries are matched by reference both in FindConflict and
/// as keys of _chordDisplays.
/// </summary>
internal sealed class KeyMappingEntry
{
    public KeyMappingEntry(string id, string name, string binding, KeyChord? chord)
    {
        Id = id;
        Name = name;
        Binding = binding;
        Chord = chord;
    }

    public string Id { get; }

    public string Name { get; }

    public string Binding { get; }

    public KeyChord? Chord { get; set; }
}

/// <summary>
/// A small secondary window for assigning keyboard shortcuts to the layout's buttons.
/// </summary>
public sealed partial class KeyMappingWindow : Window
{
    private readonly IReadOnlyList<KeyMappingEntry> _entries;
    /// <summary>
    /// Lets a capture on one row reset the chord text of the row that loses its chord; BuildRow
    /// fills it, and it stays empty when there are no entries.
    /// </summary>
    private readonly Dictionary<KeyMappingEntry, TextBlock> _chordDisplays = [];
    /// <summary>
    /// Called with the changed entry, its new chord or null when cleared, and the entry that lost
    /// that chord or null.
    /// </summary>
    private readonly Action<KeyMappingEntry, KeyChord?, KeyMappingEntry?> _apply;

    internal KeyMappingWindow(
        string subtitle,
        IReadOnlyList<KeyMappingEntry> entries,
        Action<KeyMappingEntry, KeyChord?, KeyMappingEntry?> apply)
    {
        InitializeComponent();
        Title = "Key mapping";
        _entries = entries;
        _apply = apply;
        SubtitleText.Text = subtitle;
        // Must follow InitializeComponent because RowHost and SubtitleText come from the XAML.
        BuildRows();
        DalvidexWindowChrome.PrepareSecondary(this, 820, 680);
    }

    private void BuildRows()
    {
        // With no entries a single message takes the place of the rows.
        if (_entries.Count == 0)
        {
            RowHost.Children.Add(new TextBlock
            {
                Text = "This layout has no button elements to map.",
                Style = (Style)Application.Current.Resources["BodyTextBlockStyle"],
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(16, 24, 16, 24),
            });
            return;
        }

        for (var i = 0; i < _entries.Count; i++)
        {
            // Only rows after the first get a top border, so dividers appear between rows and
            // never above the first.
            RowHost.Children.Add(BuildRow(_entries[i], separator: i > 0));
        }
    }

    private FrameworkElement BuildRow(KeyMappingEntry entry, bool separator)
    {
        var root = new Grid
        {
            Padding = new Thickness(16, 10, 16, 10),
            ColumnSpacing = 16,
        };
        // Name, binding and chord share the leftover width 2 : 1.4 : 1.2; for example 460 pixels
        // gives 200, 140 and 120, while the actions column takes what its buttons need.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock
        {
            Text = entry.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The tooltip keeps the full name readable when the ellipsis cuts it.
        ToolTipService.SetToolTip(name, entry.Name);
        root.Children.Add(name);

        var binding = new TextBlock
        {
            Text = entry.Binding,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(binding, 1);
        root.Children.Add(binding);

        var chord = new TextBlock
        {
            Text = KeyChordRules.Describe(entry.Chord),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _chordDisplays[entry] = chord;
        Grid.SetColumn(chord, 2);
        root.Children.Add(chord);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        var capture = new Button { Content = "Capture...", MinWidth = 108 };
        var clear = new Button { Content = "Clear" };
        // Adding the entry name lets assistive tools tell apart the otherwise identical buttons of
        // each row.
        AutomationProperties.SetName(capture, "Capture shortcut for " + entry.Name);
        AutomationProperties.SetName(clear, "Clear shortcut for " + entry.Name);
        actions.Children.Add(capture);
        actions.Children.Add(clear);
        Grid.SetColumn(actions, 3);
        root.Children.Add(actions);

        WireRow(entry, chord, capture, clear);

        return new Border
        {
            BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(0, separator ? 1 : 0, 0, 0),
            Child = root,
        };
    }

    private void WireRow(KeyMappingEntry entry, TextBlock chordDisplay, Button capture, Button clear)
    {
        // Only a Capture click sets this; every path that ends a capture resets it, along with the
        // button caption.
        var capturing = false;
        capture.Click += (_, _) =>
        {
            // A second click during capture changes nothing.
            if (capturing)
            {
                return;
            }
            capturing = true;
            capture.Content = "Press a key (Esc cancels)";
            // Focus is moved here so the following key presses reach this button's KeyDown.
            capture.Focus(FocusState.Programmatic);
        };

        capture.KeyDown += async (_, args) =>
        {
            if (!capturing)
            {
                return;
            }
            var modifiers = MainWindow.HeldModifiers();
            // The lookup hands Classify the name of another entry using the same key and
            // modifiers; Classify returns the proposed chord and the conflicting name through out
            // parameters.
            var outcome = KeyChordRules.Classify(
                (int)args.Key,
                modifiers,
                (code, held) => FindConflict(entry, code, held)?.Name,
                out var proposed,
                out var conflictName);
            // The key is not marked handled and capture stays active, waiting for another key.
            if (outcome == KeyChordCaptureOutcome.Ignored)
            {
                return;
            }

            // Every other outcome consumes the key so it routes no further.
            args.Handled = true;
            if (outcome == KeyChordCaptureOutcome.Cancelled)
            {
                StatusText.Text = "Shortcut unchanged.";
                capturing = false;
                capture.Content = "Capture...";
                return;
            }
            if (outcome == KeyChordCaptureOutcome.Reserved)
            {
                StatusText.Text = KeyChordRules.Describe((int)args.Key, modifiers) + " is reserved by DALVIDEX.";
                capturing = false;
                capture.Content = "Capture...";
                return;
            }

            // Looked up before the await; this entry is the one cleared and reported to _apply.
            var conflict = FindConflict(entry, (int)args.Key, modifiers);
            if (outcome == KeyChordCaptureOutcome.Conflict)
            {
                // The chord is rebuilt from the pressed key and held modifiers, and declining the
                // dialog leaves both entries as they were.
                proposed = new KeyChord((int)args.Key, modifiers);
                if (!await ConfirmConflictAsync(entry, proposed, conflictName ?? "another button"))
                {
                    StatusText.Text = "Shortcut unchanged.";
                    capturing = false;
                    capture.Content = "Capture...";
                    return;
                }
            }

            // A null proposal ends capture silently, with no change and no status message.
            if (proposed is null)
            {
                capturing = false;
                capture.Content = "Capture...";
                return;
            }

            // Clearing the other entry in both model and display first keeps each chord on one
            // entry only.
            if (conflict is not null)
            {
                conflict.Chord = null;
                _chordDisplays[conflict].Text = KeyChordRules.Describe(null);
            }
            entry.Chord = proposed;
            chordDisplay.Text = KeyChordRules.Describe(proposed);
            _apply(entry, proposed, conflict);
            StatusText.Text = entry.Name + " set to " + chordDisplay.Text + ". Save the layout to keep it.";
            capturing = false;
            capture.Content = "Capture...";
        };

        // Focus leaving the button abandons the capture without touching the chord.
        capture.LostFocus += (_, _) =>
        {
            capturing = false;
            capture.Content = "Capture...";
        };

        // Clear always ends any capture, but an entry with no chord causes no callback and no
        // status change.
        clear.Click += (_, _) =>
        {
            capturing = false;
            capture.Content = "Capture...";
            if (entry.Chord is null)
            {
                return;
            }
            entry.Chord = null;
            chordDisplay.Text = KeyChordRules.Describe(null);
            // Clearing takes a chord from no other entry, so the third argument is null.
            _apply(entry, null, null);
            StatusText.Text = entry.Name + " shortcut cleared. Save the layout to keep it.";
        };
    }

    /// <summary>
    /// Returns the first other entry, in list order, whose key and modifiers both match exactly, or
    /// null; skipping self means pressing a row's own chord again is not a conflict.
    /// </summary>
    private KeyMappingEntry? FindConflict(KeyMappingEntry self, int key, int modifiers) =>
        _entries.FirstOrDefault(entry =>
            !ReferenceEquals(entry, self) &&
            entry.Chord is KeyChord chord &&
            chord.Key == key &&
            chord.Modifiers == modifiers);

    private async Task<bool> ConfirmConflictAsync(
        KeyMappingEntry entry,
        KeyChord chord,
        string conflictName)
    {
        // The XamlRoot comes from RootGrid so the dialog opens in this secondary window.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Replace existing shortcut?",
            Content = $"{KeyChordRules.Describe(chord)} is already used by {conflictName}. " +
                      $"Assigning it to {entry.Name} will clear the other binding.",
            PrimaryButtonText = "Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await dialog.ShowAsync();
        // Only the Replace button confirms; Cancel or dismissing the dialog returns false.
        return result == ContentDialogResult.Primary;
    }
}
