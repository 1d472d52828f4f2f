/*
 * Builds the property-dock rows for each kind of cabinet element and the resize grips drawn around
 * the selection. Every row starts from the element's current value. On change it commits a
 * replacement record, made with a `with` expression, through Commit<T> and the element id. Sizes
 * are floored at 1, radii, thicknesses and coin size at 0, and colour and font text goes through
 * NullIfEmpty. Prize-line text is rebuilt with FormatWinPlanRows and re-parsed in full by
 * ParseWinPlanRows on each edit. CreateResizeHandles must fill _grips before AttachResizeHandles
 * adds them to the editor layer, and ResizeTargetBounds decides which box a grip drag acts on.
 */
using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI.Controls;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Lays out the number box and the fit button side by side in a two-column grid: the box takes
    /// the star column and the button the auto-sized one.
    /// </summary>
    void AddSymbolsInViewRow(string id, ReelWindowElement element)
    {
        // With a 2 to 4 range and a 0.5 small change, the spin buttons step through 2, 2.5, 3, 3.5
        // and 4. The value shown comes from SymbolsInViewOrDefault, so an element with no stored
        // count still displays a number.
        NumberBox heights = new()
        {
            Header = "Symbols in view",
            Value = element.SymbolsInViewOrDefault,
            Minimum = 2,
            Maximum = 4,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 0.5,
            LargeChange = 1.0,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(heights, "How many symbol pitches tall the window is, centred on the win line. An even value shows half a symbol at the top and bottom, which is the flat-glass cabinet look; an odd value shows whole symbols. Half steps only.");

        // Every value change commits at once, so each spin click becomes its own commit; an
        // emptied box is ignored, and the value is snapped to a half step, with 3 stored as null.
        heights.ValueChanged += new ReelWindowCommits { owner = this, id = id }.OnSymbolsInViewChanged;

        Button fit = new()
        {
            Content = "Fit height to symbols",
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(fit, "Resize the height so every symbol keeps its true artwork shape at the current width, holding the win line exactly where it is on the canvas.");
        // The button passes only the id, so FitSymbolsToAspect works from the element as it stands
        // in the model when clicked, not from the copy this row was built with.
        fit.Click += (_, _) => FitSymbolsToAspect(id);

        Grid row = new() { ColumnSpacing = 4 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(heights);

        // Column 1 is the auto-width column, which keeps the button at its natural size on the
        // right.
        Grid.SetColumn(fit, 1);
        row.Children.Add(fit);

        // The grid is added as a single child, so the box and button stay on one row of the dock.
        PropertyHost.Children.Add(row);
    }

    /// <summary>
    /// Sets which reel a window shows, refusing a duplicate.
    /// </summary>
    void CommitReelIndex(string id, int reelIndex)
    {
        // Only other windows count, because the id check skips the element being edited. Example:
        // window A shows reel 2; setting B to 2 is refused, while setting A to 2 again goes
        // through. With no edit model the expression is null, not true, so the commit goes ahead.
        if (_editModel?.Elements.OfType<ReelWindowElement>().Any(
            reel => reel.ReelIndex == reelIndex && !string.Equals(reel.Id, id, StringComparison.Ordinal)) == true)
        {
            SetStatus($"Another window already shows ROM reel {reelIndex}.");
            // Refreshes the dock and returns without committing.
            UpdatePropertyDock();
            return;
        }

        Commit<ReelWindowElement>(id, source => source with { ReelIndex = reelIndex });
    }

    void BuildVfdRows(string id, VfdDisplayElement element)
    {
        AddIntRow("Cells", element.Cells, value => Commit<VfdDisplayElement>(id, source => source with { Cells = value }), 1);
        AddIntRow("First cell", element.CellOffset, value => Commit<VfdDisplayElement>(id, source => source with { CellOffset = value }));
        // A height typed as 0 or below is stored as 1.
        AddNumberRow("Character height", element.FontSize, value => Commit<VfdDisplayElement>(id, source => source with { FontSize = Math.Max(1, value) }));
        AddTextRow("Font family", element.FontFamily, value => Commit<VfdDisplayElement>(id, source => source with { FontFamily = NullIfEmpty(value) }));
        // Letter spacing passes -200 where the cell count passes 1 and the offset passes nothing.
        AddIntRow("Letter spacing", element.CharacterSpacing, value => Commit<VfdDisplayElement>(id, source => source with { CharacterSpacing = value }), -200);
        AddColourRow("Glass", element.GlassColour, value => Commit<VfdDisplayElement>(id, source => source with { GlassColour = NullIfEmpty(value) }));
        AddColourRow("Bezel", element.BorderColour, value => Commit<VfdDisplayElement>(id, source => source with { BorderColour = NullIfEmpty(value) }));
        AddColourRow("Lit characters", element.GlowColour, value => Commit<VfdDisplayElement>(id, source => source with { GlowColour = NullIfEmpty(value) }));
        AddNumberRow("Corner radius", element.CornerRadius, value => Commit<VfdDisplayElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
    }

    void BuildLedRows(string id, LedDisplayElement element)
    {
        AddIntRow("Digits", element.Digits, value => Commit<LedDisplayElement>(id, source => source with { Digits = value }), 1);
        AddIntRow("First board digit", element.DigitOffset, value => Commit<LedDisplayElement>(id, source => source with { DigitOffset = value }));
        // The model's null count is shown as 0, and an entered 0 is stored back as null, so the
        // two are one state here: entering 0 clears the count, entering 5 stores 5.
        AddIntRow("Board digits covered", element.DigitCount ?? 0, value => Commit<LedDisplayElement>(id, source => source with { DigitCount = value == 0 ? null : value }));
        // Unlike the font and colour rows, this text is stored as typed, so an empty string is
        // kept rather than turned into null.
        AddTextRow("Shown with no amount", element.Placeholder, value => Commit<LedDisplayElement>(id, source => source with { Placeholder = value }));
        AddNumberRow("Digit height", element.FontSize, value => Commit<LedDisplayElement>(id, source => source with { FontSize = Math.Max(1, value) }));
        AddTextRow("Font family", element.FontFamily, value => Commit<LedDisplayElement>(id, source => source with { FontFamily = NullIfEmpty(value) }));
        AddIntRow("Digit spacing", element.CharacterSpacing, value => Commit<LedDisplayElement>(id, source => source with { CharacterSpacing = value }), -200);
        AddColourRow("Glass", element.GlassColour, value => Commit<LedDisplayElement>(id, source => source with { GlassColour = NullIfEmpty(value) }));
        AddColourRow("Bezel", element.BorderColour, value => Commit<LedDisplayElement>(id, source => source with { BorderColour = NullIfEmpty(value) }));
        AddColourRow("Lit segments", element.GlowColour, value => Commit<LedDisplayElement>(id, source => source with { GlowColour = NullIfEmpty(value) }));
        AddNumberRow("Corner radius", element.CornerRadius, value => Commit<LedDisplayElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
    }

    void BuildMoneyReadoutRows(string id, MoneyReadoutElement element)
    {
        AddComboRow("Shows", Enum.GetValues<MoneyReadoutSource>(), element.Source,
            value => Commit<MoneyReadoutElement>(id, source => source with { Source = value }));
        AddCaption("The board's own figure, read from the same cells as the stats panel, so the glass and the panel can never disagree.");

        // Checked once, when the rows are built, against the element's Board; the extra caption
        // shows only when Cabinet.MoneyWordsKnown returns false.
        if (!Cabinet.MoneyWordsKnown(element.Board))
        {
            AddCaption("This program's credit and bank cells have not been located, so the readout draws dashes rather than reading another machine's addresses as money.");
        }

        AddNumberRow("Font size", element.FontSize, value => Commit<MoneyReadoutElement>(id, source => source with { FontSize = Math.Max(1, value) }));
        AddTextRow("Font family", element.FontFamily, value => Commit<MoneyReadoutElement>(id, source => source with { FontFamily = NullIfEmpty(value) }));
        AddColourRow("Text", element.Colour, value => Commit<MoneyReadoutElement>(id, source => source with { Colour = NullIfEmpty(value) }));
        AddComboRow("Align", Enum.GetValues<TextAlign>(), element.Align,
            value => Commit<MoneyReadoutElement>(id, source => source with { Align = value }));
        AddColourRow("Fill", element.BackgroundColour, value => Commit<MoneyReadoutElement>(id, source => source with { BackgroundColour = NullIfEmpty(value) }));
        AddColourRow("Border", element.BorderColour, value => Commit<MoneyReadoutElement>(id, source => source with { BorderColour = NullIfEmpty(value) }));
        AddNumberRow("Border thickness", element.BorderThickness, value => Commit<MoneyReadoutElement>(id, source => source with { BorderThickness = Math.Max(0, value) }));
        AddNumberRow("Corner radius", element.CornerRadius, value => Commit<MoneyReadoutElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
    }

    void BuildPayoutChuteRows(string id, PayoutChuteElement element)
    {
        // Clamped at 0 rather than 1, because 0 is a meaningful setting, as the caption below
        // says.
        AddNumberRow("Coin size", element.CoinDiameter,
            value => Commit<PayoutChuteElement>(id, source => source with { CoinDiameter = Math.Max(0, value) }));
        AddCaption("Zero sizes the coins against the tray.");

        AddCheckRow("Draw a catch tray", element.ShowTray,
            on => Commit<PayoutChuteElement>(id, source => source with { ShowTray = on }),
            "Draws a tray across the bottom for the coins to land in. A photographic skin already has one in the picture, so leave it off there.");

        AddColourRow("Coin face", element.CoinColour,
            value => Commit<PayoutChuteElement>(id, source => source with { CoinColour = NullIfEmpty(value) }));
        AddColourRow("Coin edge", element.EdgeColour,
            value => Commit<PayoutChuteElement>(id, source => source with { EdgeColour = NullIfEmpty(value) }));
        AddColourRow("Tray", element.TrayColour,
            value => Commit<PayoutChuteElement>(id, source => source with { TrayColour = NullIfEmpty(value) }));

        AddPayoutPreviewRow(id);
    }

    /// <summary>
    /// Drops coins into the chute so the fall can be judged without playing. It is cosmetic:
    /// nothing is paid and no meter moves.
    /// </summary>
    void AddPayoutPreviewRow(string id)
    {
        Button pay = new() { Content = "Preview (drop 10 coins)" };
        // The count is fixed at 10 to match the button text.
        pay.Click += (_, _) => Cabinet.PreviewPayout(id, 10);

        Button clear = new() { Content = "Clear" };
        clear.Click += (_, _) => Cabinet.ClearPayout(id);

        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(pay);
        row.Children.Add(clear);

        AddControlRow("Try the tray", row);
        AddCaption("Purely visual: nothing is paid and no meter moves.");
    }

    /// <summary>
    /// The band list is the fixed integers 0 to 5, whatever the board holds.
    /// </summary>
    void BuildWinPlanRows(string id, WinPlanElement element)
    {
        // Prize lines are edited one per line, `Symbol,Symbol,Symbol=award`, best first.
        AddComboRow("Band", Enumerable.Range(0, 6).ToArray(), element.ReelIndex,
            value => Commit<WinPlanElement>(id, source => source with { ReelIndex = value }));
        AddCaption("Which of the board's reels the symbol names are looked up against. On a Double Decker master, reel 0 is the lower deck and reel 3 the upper.");

        AddTextRow("Heading", element.Caption, value => Commit<WinPlanElement>(id, source => source with { Caption = NullIfEmpty(value) }));
        AddCheckRow("Show the heading", element.ShowCaption, on => Commit<WinPlanElement>(id, source => source with { ShowCaption = on }), null);
        // The box shows the rows formatted as text; each edit replaces the whole row list with a
        // fresh parse of all the text.
        AddTextRow("Prize lines", FormatWinPlanRows(element.Rows),
            value => Commit<WinPlanElement>(id, source => source with { Rows = ParseWinPlanRows(value) }));
        AddCaption("One line each, best first: Symbol,Symbol,Symbol = award.");
        AddNumberRow("Corner radius", element.CornerRadius, value => Commit<WinPlanElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
        AddColourRow("Paper", element.PanelColour, value => Commit<WinPlanElement>(id, source => source with { PanelColour = NullIfEmpty(value) }));
        AddColourRow("Award", element.AwardColour, value => Commit<WinPlanElement>(id, source => source with { AwardColour = NullIfEmpty(value) }));
        AddColourRow("Heading", element.CaptionColour, value => Commit<WinPlanElement>(id, source => source with { CaptionColour = NullIfEmpty(value) }));
        AddColourRow("Edge", element.BorderColour, value => Commit<WinPlanElement>(id, source => source with { BorderColour = NullIfEmpty(value) }));
    }

    void BuildVideoDisplayRows(string id, VideoDisplayElement element)
    {
        AddComboRow("Fit", Enum.GetValues<ImageFit>(), element.Fit,
            value => Commit<VideoDisplayElement>(id, source => source with { Fit = value }));
        AddCaption("Uniform keeps the picture's shape and letterboxes it. The card scans out 800 x 600, so a 4:3 box shows it edge to edge.");
        AddNumberRow("Bezel", element.BezelThickness, value => Commit<VideoDisplayElement>(id, source => source with { BezelThickness = Math.Max(0, value) }));
        AddNumberRow("Corner radius", element.CornerRadius, value => Commit<VideoDisplayElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
        AddColourRow("Screen", element.ScreenColour, value => Commit<VideoDisplayElement>(id, source => source with { ScreenColour = NullIfEmpty(value) }));
        AddColourRow("Surround", element.BezelColour, value => Commit<VideoDisplayElement>(id, source => source with { BezelColour = NullIfEmpty(value) }));
    }

    /// <summary>
    /// Writes one row per line: symbols joined by bare commas, then " = " and the award. A null
    /// award gives "Bell,Bell,Bell = ", which ParseWinPlanRows reads back as a null award, so the
    /// text round-trips.
    /// </summary>
    static string FormatWinPlanRows(IReadOnlyList<WinPlanRow> rows) =>
        string.Join('\n', rows.Select(row => string.Join(',', row.Symbols) + " = " + row.Award));

    /// <summary>
    /// Parses the prize lines, best first. A line with no `=` is still a level, with no award;
    /// a blank line is dropped.
    /// </summary>
    static IReadOnlyList<WinPlanRow> ParseWinPlanRows(string value)
    {
        // Null, empty or all-blank text gives an empty list rather than one empty row.
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        List<WinPlanRow> rows = [];

        // RemoveEmptyEntries drops only truly empty pieces; lines of spaces, or a lone carriage
        // return left by a CRLF paste, survive the split and are dropped by the trim check below.
        foreach (string line in value.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string text = line.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // Only the first '=' splits a line, so "Bell,Bar=5=6" keeps "5=6" as its award.
            int equals = text.IndexOf('=');

            // Entries are trimmed but empty ones are kept. " Bell , Bar,Bar = 50p " gives the
            // symbols Bell, Bar, Bar, while "Bell,,Bar" keeps an empty middle symbol.
            string[] symbols = (equals < 0 ? text : text[..equals])
                .Split(',', StringSplitOptions.TrimEntries);

            // The award is null both when the line has no '=' and when nothing but spaces follows
            // it.
            rows.Add(new WinPlanRow
            {
                Symbols = symbols,
                Award = equals < 0 ? null : NullIfEmpty(text[(equals + 1)..].Trim()),
            });
        }

        return rows;
    }

    /// <summary>
    /// The editing handles, one per <see cref="ResizeGrip"/>.
    /// </summary>
    void CreateResizeHandles()
    {
        // Both brushes are fetched once and shared by every grip.
        Microsoft.UI.Xaml.Media.SolidColorBrush brush = ResourceBrush("AccentBrush");
        Microsoft.UI.Xaml.Media.SolidColorBrush backdrop = ResourceBrush("CabinetBackgroundBrush");

        // Makes one grip per ResizeGrip value, stored in _grips under that value.
        foreach (ResizeGrip position in Enum.GetValues<ResizeGrip>())
        {
            // Grips start collapsed, and Tag carries the position so the shared pointer handlers
            // can tell which grip fired.
            CursorHandle grip = new()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Visibility = Visibility.Collapsed,
                Tag = position,

                Content = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Fill = brush,
                    Stroke = backdrop,
                    StrokeThickness = 1,
                },
            };

            grip.SetCursor(CursorFor(position));

            grip.PointerPressed += OnGripPressed;
            grip.PointerMoved += OnGripMoved;
            grip.PointerReleased += OnGripReleased;
            // Losing pointer capture goes to the release handler, so a drag interrupted that way
            // ends the same way as a normal release.
            grip.PointerCaptureLost += OnGripReleased;

            Canvas.SetZIndex(grip, OverlayHandleZIndex);

            // Repeat calls replace the dictionary entry for each position.
            _grips[position] = grip;
        }
    }

    /// <summary>
    /// Adds whatever CreateResizeHandles put in _grips to Cabinet.EditorLayer; if it has not run
    /// yet, nothing is added.
    /// </summary>
    void AttachResizeHandles()
    {
        foreach (CursorHandle grip in _grips.Values)
        {
            Cabinet.EditorLayer.Children.Add(grip);
        }
    }

    /// <summary>
    /// Opposite corners share a diagonal cursor and north and south share the vertical one; any
    /// grip not listed falls through to the west-east cursor.
    /// </summary>
    static Microsoft.UI.Input.InputSystemCursorShape CursorFor(ResizeGrip position) => position switch
    {
        ResizeGrip.NorthWest or ResizeGrip.SouthEast => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthwestSoutheast,
        ResizeGrip.NorthEast or ResizeGrip.SouthWest => Microsoft.UI.Input.InputSystemCursorShape.SizeNortheastSouthwest,
        ResizeGrip.North or ResizeGrip.South => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthSouth,
        _ => Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast,
    };

    /// <summary>
    /// The box a dragged grip resizes, or null when there is nothing coherent to resize: a single
    /// unlocked element through its own bounds, a whole group through the group's.
    /// </summary>
    ElementBounds? ResizeTargetBounds()
    {
        // A single selection resizes through its own bounds only if it is found in the model and
        // is not locked; otherwise there is no target and grip drags have nothing to act on.
        if (_selected.Count == 1)
        {
            LayoutElement? element = _editModel?.Find(_selected[0]);

            return element is not null && _editModel is not null && !_editModel.IsLocked(element)
                ? ElementBounds.Of(element)
                : null;
        }

        // Any other selection count, zero included, is resizable only when SelectedWholeGroup
        // yields a group; its GroupBounds are then the target.
        return SelectedWholeGroup() is { } whole ? GroupBounds(whole) : null;
    }
}
