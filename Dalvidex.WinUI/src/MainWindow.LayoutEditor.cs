/*
 * Builds the properties-panel rows for a selected text label, lamp, button or reel window, and
 * turns each edit into a commit of a changed copy of that element. Each Build*Rows method calls
 * the shared row helpers in a fixed sequence, giving each one the value to show and a callback.
 * The callback tidies the edited value by clamping numbers or passing strings through NullIfEmpty,
 * then gives Commit<T> a transform that makes a record copy with one setting changed. Small static
 * setters target the dark or lit picture of lamps and buttons, so one setter can serve the change,
 * clear and extract rows alike.
 */
using System;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.System;
using WinUIRectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using WinUIShape = Microsoft.UI.Xaml.Shapes.Shape;

namespace Dalvidex.WinUI;

// -----------------------------------------------------------------------------
//  The layout editor's property rows: whichever element is selected gets the
//  rows for its settings, and each row commits a changed copy of it.
// -----------------------------------------------------------------------------
public sealed partial class MainWindow
{
    /// <summary>The picture behind a dark or lit lamp or button, and which setting it sets.</summary>
    private static LayoutElement DarkLamp(LayoutElement element, string path) =>
        element is LampElement lamp ? lamp with { Image = path } : element;

    /// <summary>
    /// Like DarkLamp above, this returns any element that is not a lamp unchanged, so passing it
    /// the wrong kind of element does nothing rather than throwing; a lamp comes back as a record
    /// copy with only LitImage replaced.
    /// </summary>
    private static LayoutElement LitLamp(LayoutElement element, string path) =>
        element is LampElement lamp ? lamp with { LitImage = path } : element;

    /// <summary>
    /// Buttons keep their own Image and LitImage properties, so they need their own pair of
    /// setters; the lamp setters would leave a ButtonElement unchanged.
    /// </summary>
    private static LayoutElement DarkButton(LayoutElement element, string path) =>
        element is ButtonElement button ? button with { Image = path } : element;

    /// <summary>
    /// Counterpart of LitLamp for buttons, used by both the lit change and the lit clear rows.
    /// </summary>
    private static LayoutElement LitButton(LayoutElement element, string path) =>
        element is ButtonElement button ? button with { LitImage = path } : element;

    /// <summary>The picture behind an extracted slot.</summary>
    private static LayoutElement ApplyLampArtwork(LayoutElement element, ExtractSlots slot, string path) =>
        slot == ExtractSlots.Lit ? LitLamp(element, path) : DarkLamp(element, path);

    /// <summary>
    /// Only ExtractSlots.Lit goes to the lit picture; every other slot value falls through to the
    /// dark one, the same rule as ApplyLampArtwork.
    /// </summary>
    private static LayoutElement ApplyButtonArtwork(LayoutElement element, ExtractSlots slot, string path) =>
        slot == ExtractSlots.Lit ? LitButton(element, path) : DarkButton(element, path);

    /// <summary>The three settings that make an element glow.</summary>
    private void AddBloomRows(
        double? radius, string? colour, double? opacity,
        Action<double?> commitRadius, Action<string> commitColour, Action<double?> commitOpacity)
    {
        // A missing radius is shown as 14 but nothing is written until the artist edits the row;
        // after any edit a number is always stored, with negatives clamped to 0 (for example -3
        // becomes 0).
        AddNumberRow("Bloom radius", radius ?? 14,
            value => commitRadius(Math.Max(0, value)));
        // An emptied colour box reaches the commit through NullIfEmpty rather than as an empty
        // string.
        AddColourRow("Bloom colour", colour,
            value => commitColour(NullIfEmpty(value)));
        // A missing opacity is shown as 0.3; an entry of 1.4 is stored as 1 and -0.2 as 0.
        AddNumberRow("Bloom opacity", opacity ?? 0.3,
            value => commitOpacity(Math.Clamp(value, 0, 1)));
    }

    /// <summary>
    ///  The settings on an opacity slider are percentages, the manifest holds
    ///  a fraction between 0 and 1. Full opacity is stored as nothing.
    /// </summary>
    private void AddOpacityRow(double? current, Action<double?> commit)
    {
        // The stored fraction becomes a whole percentage, so 0.42 shows as 42 and a missing value
        // shows as 100.
        var slider = new Slider
        {
            Header = "Opacity",
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 5,
            TickFrequency = 25,
            Value = Math.Round((current ?? 1) * 100),
        };
        // The handler is attached only after Value is set in the initializer, so filling in the
        // starting position does not trigger a commit.
        slider.ValueChanged += (_, args) =>
        {
            // While _suppressPropertyDock is set, slider movements are dropped and nothing is
            // committed.
            if (_suppressPropertyDock)
            {
                return;
            }

            // Turns the percentage back into a fraction, so 65 becomes 0.65; the clamp keeps the
            // result between 0 and 1.
            var opacity = Math.Clamp(args.NewValue / 100, 0, 1);
            // Anything at or above 0.995 is stored as null, meaning full opacity. Any other value
            // is rounded to two places, so 73.4 is stored as 0.73.
            commit(opacity >= 0.995 ? null : Math.Round(opacity, 2));
        };
        ToolTipService.SetToolTip(slider, "Opacity");
        // Added straight to PropertyHost, so the slider appears after any rows that earlier calls
        // have already placed there.
        PropertyHost.Children.Add(slider);
    }

    /// <summary>An element's artwork and how the picture fits its box.</summary>
    private void AddArtworkRows(string id, string image, ImageFit fit, Action<ImageFit> commitFit)
    {
        AddArtworkRow(id, image);
        // The combo offers every ImageFit value and hands the chosen one to commitFit without
        // changing it.
        AddComboRow("Fit", Enum.GetValues<ImageFit>(), fit, commitFit);
    }

    // -------------------------------------------------------------------------
    //  The properties of a text label, a lamp, a button and a window of reels.
    //
    //  Each commits a full copy of the element.
    // -------------------------------------------------------------------------

    private void BuildTextRows(string id, TextLabelElement element)
    {
        // Each transform works on the source that Commit passes in, not on the element captured
        // when the rows were built. A null text is stored as an empty string, so Text is never
        // committed as null.
        AddTextRow("Text", element.Text,
            value => Commit<TextLabelElement>(id, source => source with { Text = value ?? string.Empty }));
        // Text font size has a floor of 1, so 0 or a negative entry becomes 1; lamp and button
        // legend sizes have a floor of 0.
        AddNumberRow("Font size", element.FontSize,
            value => Commit<TextLabelElement>(id, source => source with { FontSize = Math.Max(1, value) }));
        AddTextRow("Font family", element.FontFamily,
            value => Commit<TextLabelElement>(id, source => source with { FontFamily = NullIfEmpty(value) }));
        // A missing weight is shown as "normal", and choosing "normal" stores null again. Null and
        // "normal" therefore map onto each other, and the other three choices are stored as their
        // literal strings.
        AddComboRow("Weight", ["normal", "semiBold", "bold", "light"], element.Weight ?? "normal",
            value => Commit<TextLabelElement>(id, source => source with
            {
                Weight = string.Equals(value, "normal", StringComparison.Ordinal) ? null : value
            }));
        AddComboRow("Align", Enum.GetValues<TextAlign>(), element.Align,
            value => Commit<TextLabelElement>(id, source => source with { Align = value }));
        AddComboRow("Vertical align", Enum.GetValues<VerticalTextAlign>(), element.VerticalAlign,
            value => Commit<TextLabelElement>(id, source => source with { VerticalAlign = value }));
        // Letter spacing is a whole number and may go as low as -200, so characters can be drawn
        // closer together.
        AddIntRow("Letter spacing", element.CharacterSpacing,
            value => Commit<TextLabelElement>(id, source => source with { CharacterSpacing = value }),
            minimum: -200);
        AddCheckRow("Wrap", element.Wrap,
            on => Commit<TextLabelElement>(id, source => source with { Wrap = on }));
        AddColourRow("Text colour", element.Colour,
            value => Commit<TextLabelElement>(id, source => source with { Colour = NullIfEmpty(value) }));
        AddColourRow("Fill", element.BackgroundColour,
            value => Commit<TextLabelElement>(id, source => source with { BackgroundColour = NullIfEmpty(value) }));
        AddColourRow("Border", element.BorderColour,
            value => Commit<TextLabelElement>(id, source => source with { BorderColour = NullIfEmpty(value) }));
        // Border width and corner radius are never stored below 0; an entry of -2 is stored as 0.
        AddNumberRow("Border width", element.BorderThickness,
            value => Commit<TextLabelElement>(id, source => source with { BorderThickness = Math.Max(0, value) }));
        AddNumberRow("Corner radius", element.CornerRadius,
            value => Commit<TextLabelElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
    }

    private void BuildLampRows(string id, LampElement element)
    {
        // With blankAllowed false a lamp must keep a lamp; if the picker still yields null, the
        // existing source.Lamp is kept.
        AddLampPickerRow(id, "Lamp", element.Lamp, blankAllowed: false,
            lamp => Commit<LampElement>(id, source => source with { Lamp = lamp ?? source.Lamp }));
        // The dark picture goes through ChangeArtwork while the lit one goes through
        // ChangeArtworkSlot with a setter. Clearing passes DarkLamp so that only the dark image is
        // cleared.
        AddArtworkSlotRow("Artwork - dark", element.Image,
            () => ChangeArtwork(id),
            () => ClearArtworkSlot(id, DarkLamp, "Dark artwork cleared."),
            "The lamp as the cabinet looks with it out.");
        // Change and clear share the LitLamp setter, so both act on LitImage only.
        AddArtworkSlotRow("Artwork - lit", element.LitImage,
            () => ChangeArtworkSlot(id, LitLamp),
            () => ClearArtworkSlot(id, LitLamp, "Lit artwork cleared. The lamp lights by its bloom again."),
            "The same lamp as the cabinet looks with it on. Faded in over the dark artwork as the ROM lights it.");
        AddCaption("With a lit picture the lamp lights by photograph rather than by bloom, so the bloom radius below starts at nothing. Give it one to have both.");
        // The extract row is given ApplyLampArtwork, which sends each extracted slot to the lit or
        // the dark lamp picture.
        AddExtractRow(id, ApplyLampArtwork);
        AddComboRow("Shape", Enum.GetValues<LampShape>(), element.Shape,
            value => Commit<LampElement>(id, source => source with { Shape = value }));
        AddTextRow("Legend", element.Caption,
            value => Commit<LampElement>(id, source => source with { Caption = NullIfEmpty(value) }));
        // Legend size may be 0, unlike a text label's font size, which has a floor of 1.
        AddNumberRow("Legend size", element.FontSize,
            value => Commit<LampElement>(id, source => source with { FontSize = Math.Max(0, value) }));
        AddCheckRow("Back-lit artwork", element.Backlit,
            on => Commit<LampElement>(id, source => source with { Backlit = on }),
            "Draw this lamp's artwork as a printed legend inside its panel, fading with the lamp, rather than as a photograph of the lens.");
        AddColourRow("Lit", element.OnColour,
            value => Commit<LampElement>(id, source => source with { OnColour = NullIfEmpty(value) }));
        AddColourRow("Dark", element.OffColour,
            value => Commit<LampElement>(id, source => source with { OffColour = NullIfEmpty(value) }));
        AddColourRow("Legend lit", element.OnTextColour,
            value => Commit<LampElement>(id, source => source with { OnTextColour = NullIfEmpty(value) }));
        AddColourRow("Legend dark", element.OffTextColour,
            value => Commit<LampElement>(id, source => source with { OffTextColour = NullIfEmpty(value) }));
        AddColourRow("Border", element.BorderColour,
            value => Commit<LampElement>(id, source => source with { BorderColour = NullIfEmpty(value) }));
        AddNumberRow("Border width", element.BorderThickness,
            value => Commit<LampElement>(id, source => source with { BorderThickness = Math.Max(0, value) }));
        AddNumberRow("Corner radius", element.CornerRadius,
            value => Commit<LampElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
        // The lamp's BloomRadius, GlowColour and HaloOpacity are handed to the shared bloom rows,
        // each with its own commit, so one edit changes one property.
        AddBloomRows(element.BloomRadius, element.GlowColour, element.HaloOpacity,
            radius => Commit<LampElement>(id, source => source with { BloomRadius = radius }),
            colour => Commit<LampElement>(id, source => source with { GlowColour = colour }),
            opacity => Commit<LampElement>(id, source => source with { HaloOpacity = opacity }));
    }

    private void BuildButtonRows(string id, ButtonElement element)
    {
        // Input and coin channel arrive together and are written in one copy, so the two never
        // land in separate commits.
        AddInputPickerRow(element.Input, element.CoinChannel,
            (input, channel) => Commit<ButtonElement>(id, source => source with { Input = input, CoinChannel = channel }));
        AddArtworkSlotRow("Artwork - dark", element.Image,
            () => ChangeArtwork(id),
            () => ClearArtworkSlot(id, DarkButton, "Dark artwork cleared."),
            "The button as the cabinet looks with its lamp out.");
        AddArtworkSlotRow("Artwork - lit", element.LitImage,
            () => ChangeArtworkSlot(id, LitButton),
            () => ClearArtworkSlot(id, LitButton, "Lit artwork cleared. The button lights by its bloom again."),
            "The same button as the cabinet looks with its lamp on. Faded in over the dark artwork as the ROM lights it.");
        // Same extract row as a lamp's, but with ApplyButtonArtwork, so slots land on the button's
        // Image and LitImage.
        AddExtractRow(id, ApplyButtonArtwork);
        AddTextRow("Legend", element.Caption,
            value => Commit<ButtonElement>(id, source => source with { Caption = NullIfEmpty(value) }));
        AddTextRow("Second line", element.SubCaption,
            value => Commit<ButtonElement>(id, source => source with { SubCaption = NullIfEmpty(value) }));
        AddNumberRow("Legend size", element.FontSize,
            value => Commit<ButtonElement>(id, source => source with { FontSize = Math.Max(0, value) }));
        // Whatever chord the capture row yields is stored as it comes, with no extra step in
        // between.
        AddKeyCaptureRow(id, element.Key, chord => Commit<ButtonElement>(id, source => source with { Key = chord }));
        // Unlike a lamp, a button may have no lamp, so a blank pick is stored as null.
        AddLampPickerRow(id, "Lamp", element.Lamp, blankAllowed: true,
            lamp => Commit<ButtonElement>(id, source => source with { Lamp = lamp }));
        AddColourRow("Lit", element.LitColour,
            value => Commit<ButtonElement>(id, source => source with { LitColour = NullIfEmpty(value) }));
        AddColourRow("Dark", element.DimColour,
            value => Commit<ButtonElement>(id, source => source with { DimColour = NullIfEmpty(value) }));
        AddColourRow("Legend lit", element.LitTextColour,
            value => Commit<ButtonElement>(id, source => source with { LitTextColour = NullIfEmpty(value) }));
        // The dark legend colour is kept in TextColour and the lit one in LitTextColour.
        AddColourRow("Legend dark", element.TextColour,
            value => Commit<ButtonElement>(id, source => source with { TextColour = NullIfEmpty(value) }));
        AddColourRow("Border", element.BorderColour,
            value => Commit<ButtonElement>(id, source => source with { BorderColour = NullIfEmpty(value) }));
        AddNumberRow("Corner radius", element.CornerRadius,
            value => Commit<ButtonElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
        AddBloomRows(element.BloomRadius, element.GlowColour, element.HaloOpacity,
            radius => Commit<ButtonElement>(id, source => source with { BloomRadius = radius }),
            colour => Commit<ButtonElement>(id, source => source with { GlowColour = colour }),
            opacity => Commit<ButtonElement>(id, source => source with { HaloOpacity = opacity }));
    }

    private void BuildReelRows(string id, ReelWindowElement element)
    {
        // Offers reel indexes 0 through 5 (Range(0, 6) yields six values). The choice goes through
        // CommitReelIndex rather than a plain Commit.
        AddComboRow("ROM reel", Enumerable.Range(0, 6).ToArray(), element.ReelIndex,
            value => CommitReelIndex(id, value));
        AddSymbolsInViewRow(id, element);
        AddComboRow("Symbol fit", Enum.GetValues<ImageFit>(), element.SymbolFit,
            value => Commit<ReelWindowElement>(id, source => source with { SymbolFit = value }));
        // AddNumberRow returns the control it built, which is kept so its range and steps can be
        // set below.
        var nudge = AddNumberRow("Band nudge", element.SymbolOffset,
            value => Commit<ReelWindowElement>(id, source => source with { SymbolOffset = value }));
        // The nudge box is held to -0.5 to 0.5, with steps of 0.01 and 0.05; the commit lambda
        // itself stores the value without clamping.
        nudge.Minimum = -0.5;
        nudge.Maximum = 0.5;
        nudge.SmallChange = 0.01;
        nudge.LargeChange = 0.05;
        AddCheckRow("Show the payline", element.ShowPayline,
            on => Commit<ReelWindowElement>(id, source => source with { ShowPayline = on }));
        AddCheckRow("Show the mechanism read-out", element.ShowDiagnostics,
            on => Commit<ReelWindowElement>(id, source => source with { ShowDiagnostics = on }));
        AddNumberRow("Corner radius", element.CornerRadius,
            value => Commit<ReelWindowElement>(id, source => source with { CornerRadius = Math.Max(0, value) }));
        AddColourRow("Frame", element.FrameColour,
            value => Commit<ReelWindowElement>(id, source => source with { FrameColour = NullIfEmpty(value) }));
        AddColourRow("Behind the strip", element.WindowColour,
            value => Commit<ReelWindowElement>(id, source => source with { WindowColour = NullIfEmpty(value) }));
        AddColourRow("Payline", element.PaylineColour,
            value => Commit<ReelWindowElement>(id, source => source with { PaylineColour = NullIfEmpty(value) }));
        // All three row lamps allow a blank, which is stored as null, and each picker writes only
        // its own property.
        AddLampPickerRow(id, "Row lamp (top)", element.TopRowLamp, blankAllowed: true,
            lamp => Commit<ReelWindowElement>(id, source => source with { TopRowLamp = lamp }));
        AddLampPickerRow(id, "Row lamp (middle)", element.MiddleRowLamp, blankAllowed: true,
            lamp => Commit<ReelWindowElement>(id, source => source with { MiddleRowLamp = lamp }));
        AddLampPickerRow(id, "Row lamp (bottom)", element.BottomRowLamp, blankAllowed: true,
            lamp => Commit<ReelWindowElement>(id, source => source with { BottomRowLamp = lamp }));
    }
}
