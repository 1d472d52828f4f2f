/*
 * Lets the user pick one layout element as a source and paint its look and size onto other
 * elements of exactly the same runtime type. The only state is the armed source id. Arm checks it
 * against the model, and every later call looks the source up again, so a source deleted in
 * between is caught at paint time. The instance Apply and ApplyToSelection check their inputs and
 * call the static Apply, which builds a copy of the target. They then push that copy through
 * model.Replace and hand back (before, after) pairs that a caller can use to undo or redo the
 * edit.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// Microsoft-Word-style format painter for the panel-layout editor.
///
/// Arm a source element with Arm, then Apply paints the source's
/// appearance onto a clicked element of the same concrete type.
///
/// Mechanically the operation is "replace the target with
/// Apply(source, target)": the edit goes through LayoutEditModel.Replace,
/// so it is reported on the model like any other mutation.
/// </summary>
public sealed class FormatPainter
{
    /// <summary>The element id currently serving as the painter source,
    /// or null while the painter is disarmed.</summary>
    public string? SourceId { get; private set; }

    /// <summary>True while the painter is armed (a source is picked).</summary>
    public bool IsArmed => SourceId != null;

    /// <summary>Arm the painter with an element of the open layout as the
    /// source of its appearance. Returns false (painter untouched) when no
    /// element carries the id.</summary>
    public bool Arm(LayoutEditModel model, string sourceId)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentException.ThrowIfNullOrEmpty(sourceId);
        // The id is checked only at arm time; if the element is removed later, Apply and
        // ApplyToSelection find it missing and disarm then.
        if (model.Find(sourceId) == null)
        {
            return false;
        }
        // Arming again simply replaces the previous source, so there is no need to disarm first.
        SourceId = sourceId;
        return true;
    }

    /// <summary>Disarm the painter.
    /// Returns true when a source was armed.</summary>
    public bool Disarm()
    {
        // Read before clearing so the caller can tell whether anything was disarmed: two calls in
        // a row return true, then false.
        var wasArmed = IsArmed;
        SourceId = null;
        return wasArmed;
    }

    /// <summary>
    /// Paint the armed source's appearance onto the target element. On
    /// Applied, before and after are filled with the replaced target's
    /// previous and painted states, and the edit is live on the model.
    /// A source that is no longer in the layout disarms the painter; every
    /// other outcome leaves the painter and the model as they were.
    /// </summary>
    public FormatPaintOutcome Apply(
        LayoutEditModel model, string targetId,
        out LayoutElement? before, out LayoutElement? after)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentException.ThrowIfNullOrEmpty(targetId);
        // Both outs start null so every early return leaves them null; only the Applied path fills
        // them.
        before = after = null;
        // SourceId is read once into a local so the checks and the lookup all use the same id.
        var sourceId = SourceId;
        if (sourceId == null)
        {
            return FormatPaintOutcome.NotArmed;
        }
        var source = model.Find(sourceId);
        // Clearing the source here means the next click reports NotArmed instead of SourceMissing
        // again.
        if (source == null)
        {
            Disarm();
            return FormatPaintOutcome.SourceMissing;
        }
        // The check order decides which outcome wins: missing source, then missing target, then a
        // click on the source itself, then a kind mismatch.
        var target = model.Find(targetId);
        if (target == null)
        {
            return FormatPaintOutcome.TargetMissing;
        }
        // Without this check a click on the source would pass the type test, and an unchanged copy
        // would go through Replace.
        if (string.Equals(sourceId, targetId, StringComparison.Ordinal))
        {
            return FormatPaintOutcome.SourceClicked;
        }
        // Exact runtime types are compared, not assignability, so a derived element type counts as
        // a different kind.
        if (source.GetType() != target.GetType())
        {
            return FormatPaintOutcome.TypeMismatch;
        }

        // before holds the element as read from the model before the Replace, so a caller can
        // replace with it again to undo the paint.
        before = target;
        after = Apply(source, target);
        // The model is changed only here, after every guard has passed, so every other outcome
        // leaves it as it was.
        model.Replace(after);
        return FormatPaintOutcome.Applied;
    }

    /// <summary>
    /// Paint the armed source's appearance onto every element of a selection
    /// - the batch counterpart of <see cref="Apply"/>. Every painted target is
    /// reported in <paramref name="painted"/>; the source itself, when it sits
    /// in the set, is skipped, and kind-mismatched targets are counted rather
    /// than painted. With nothing painted the outcome is TypeMismatch when a
    /// mismatch was seen, else SourceClicked when the source was in the set,
    /// else TargetMissing.
    /// </summary>
    public FormatPaintOutcome ApplyToSelection(
        LayoutEditModel model, IReadOnlyList<string> targetIds,
        out IReadOnlyList<(LayoutElement Before, LayoutElement After)> painted, out int unlikeCount)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(targetIds);
        // Empty results by default, so every return other than Applied reports no pairs.
        painted = Array.Empty<(LayoutElement, LayoutElement)>();
        unlikeCount = 0;
        var sourceId = SourceId;
        if (sourceId == null)
        {
            return FormatPaintOutcome.NotArmed;
        }
        var source = model.Find(sourceId);
        if (source == null)
        {
            // As in the single-target Apply, a vanished source disarms and nothing in the
            // selection is touched.
            Disarm();
            return FormatPaintOutcome.SourceMissing;
        }
        var paintedList = new List<(LayoutElement Before, LayoutElement After)>();
        var sourceSelected = false;
        // Targets are painted and replaced one at a time in selection order; there is no batch
        // commit, so each pair in painted matches a Replace that has already happened.
        foreach (var targetId in targetIds)
        {
            if (string.Equals(sourceId, targetId, StringComparison.Ordinal))
            {
                sourceSelected = true; // already wears its own appearance
                continue;
            }
            var target = model.Find(targetId);
            if (target == null)
            {
                continue; // a selection id the open layout no longer carries
            }
            if (source.GetType() != target.GetType())
            {
                unlikeCount++; // left unpainted: never cross-kind recast
                continue;
            }
            // The kind test above means the static Apply cannot reject for a mismatch here. For a
            // kind it has no branch for, after is the target itself, and it is still replaced and
            // reported.
            var after = Apply(source, target);
            model.Replace(after);
            paintedList.Add((target, after));
        }
        // Any paint wins over mismatches: with three ids where one is painted and two are of
        // another kind, the outcome is Applied and unlikeCount is 2.
        if (paintedList.Count > 0)
        {
            painted = paintedList;
            return FormatPaintOutcome.Applied;
        }
        if (unlikeCount > 0)
        {
            return FormatPaintOutcome.TypeMismatch;
        }
        // An empty targetIds list, or one whose ids are all gone, ends here as TargetMissing.
        return sourceSelected ? FormatPaintOutcome.SourceClicked : FormatPaintOutcome.TargetMissing;
    }

    /// <summary>
    /// The painted element a source leaves on a target of the same concrete
    /// type: the field-level appearance copied from the source (Colour,
    /// Fit, Opacity...) plus the source's width and height, onto the target,
    /// which keeps its position, id and name. References and per-instance
    /// addressing stay the target's.
    /// Returns the unchanged target when the kinds differ - never a
    /// cross-kind recast.
    /// </summary>
    public static LayoutElement Apply(LayoutElement source, LayoutElement target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // This repeats the kind test because this overload is public and can be called without the
        // instance method's guards.
        if (source.GetType() != target.GetType())
        {
            return target;
        }

        // The tuple switch picks the branch by both runtime types, and each `with` copies only the
        // listed fields, so id, name, position and references stay the target's. Example: a 120x40
        // source painted onto an 80x30 target at (200,50) gives a target at (200,50) sized 120x40.
        LayoutElement? painted = (source, target) switch
        {
            (BackgroundElement background, BackgroundElement backgroundTarget) => backgroundTarget with { Colour = background.Colour, Fit = background.Fit },
            (StaticImageElement image, StaticImageElement imageTarget) => imageTarget with { Fit = image.Fit },
            (GlassOverlayElement glass, GlassOverlayElement glassTarget) => glassTarget with { Fit = glass.Fit, Opacity = glass.Opacity },
            (LampElement lamp, LampElement lampTarget) => lampTarget with
            {
                Shape = lamp.Shape, Backlit = lamp.Backlit, FontSize = lamp.FontSize,
                OnColour = lamp.OnColour, OffColour = lamp.OffColour,
                OnTextColour = lamp.OnTextColour, OffTextColour = lamp.OffTextColour,
                BorderColour = lamp.BorderColour, BorderThickness = lamp.BorderThickness,
                CornerRadius = lamp.CornerRadius, BloomRadius = lamp.BloomRadius,
                GlowColour = lamp.GlowColour, HaloOpacity = lamp.HaloOpacity,
            },
            (ButtonElement button, ButtonElement buttonTarget) => buttonTarget with
            {
                FontSize = button.FontSize, LitColour = button.LitColour,
                DimColour = button.DimColour, LitTextColour = button.LitTextColour,
                TextColour = button.TextColour, BorderColour = button.BorderColour,
                CornerRadius = button.CornerRadius, BloomRadius = button.BloomRadius,
                GlowColour = button.GlowColour, HaloOpacity = button.HaloOpacity,
            },
            (ReelWindowElement reel, ReelWindowElement reelTarget) => reelTarget with
            {
                VisibleRows = reel.VisibleRows, SymbolsInView = reel.SymbolsInView,
                SymbolFit = reel.SymbolFit, SymbolOffset = reel.SymbolOffset,
                ShowPayline = reel.ShowPayline, ShowDiagnostics = reel.ShowDiagnostics,
                CornerRadius = reel.CornerRadius, FrameColour = reel.FrameColour,
                WindowColour = reel.WindowColour, PaylineColour = reel.PaylineColour,
            },
            (VfdDisplayElement vfd, VfdDisplayElement vfdTarget) => vfdTarget with
            {
                FontSize = vfd.FontSize, FontFamily = vfd.FontFamily,
                CharacterSpacing = vfd.CharacterSpacing, GlassColour = vfd.GlassColour,
                BorderColour = vfd.BorderColour, GlowColour = vfd.GlowColour,
                CornerRadius = vfd.CornerRadius,
            },
            (LedDisplayElement led, LedDisplayElement ledTarget) => ledTarget with
            {
                FontSize = led.FontSize, FontFamily = led.FontFamily,
                CharacterSpacing = led.CharacterSpacing, GlassColour = led.GlassColour,
                BorderColour = led.BorderColour, GlowColour = led.GlowColour,
                CornerRadius = led.CornerRadius,
            },
            (TextLabelElement label, TextLabelElement labelTarget) => labelTarget with
            {
                FontSize = label.FontSize, Colour = label.Colour, FontFamily = label.FontFamily,
                Weight = label.Weight, Align = label.Align, VerticalAlign = label.VerticalAlign,
                CharacterSpacing = label.CharacterSpacing, Wrap = label.Wrap,
                BackgroundColour = label.BackgroundColour, BorderColour = label.BorderColour,
                BorderThickness = label.BorderThickness, CornerRadius = label.CornerRadius,
            },
            (MoneyReadoutElement readout, MoneyReadoutElement readoutTarget) => readoutTarget with
            {
                FontSize = readout.FontSize, FontFamily = readout.FontFamily, Colour = readout.Colour,
                Align = readout.Align, BackgroundColour = readout.BackgroundColour,
                BorderColour = readout.BorderColour, BorderThickness = readout.BorderThickness,
                CornerRadius = readout.CornerRadius,
            },
            (PayoutChuteElement chute, PayoutChuteElement chuteTarget) => chuteTarget with
            {
                CoinDiameter = chute.CoinDiameter, ShowTray = chute.ShowTray,
                CoinColour = chute.CoinColour, EdgeColour = chute.EdgeColour, TrayColour = chute.TrayColour,
            },
            (WinPlanElement plan, WinPlanElement planTarget) => planTarget with
            {
                ShowCaption = plan.ShowCaption, PanelColour = plan.PanelColour,
                AwardColour = plan.AwardColour, CaptionColour = plan.CaptionColour,
                BorderColour = plan.BorderColour, CornerRadius = plan.CornerRadius,
            },
            (VideoDisplayElement video, VideoDisplayElement videoTarget) => videoTarget with
            {
                Fit = video.Fit, ScreenColour = video.ScreenColour,
                BezelColour = video.BezelColour, BezelThickness = video.BezelThickness,
                CornerRadius = video.CornerRadius,
            },
            // A kind without a branch here falls to the "nothing to paint"
            // guard below.
            _ => null,
        };
        // Every painted kind takes the source's size but keeps its own
        // position; a kind with nothing to paint reads back itself.
        return painted is { } shaped
            ? shaped with { Width = source.Width, Height = source.Height }
            : target;
    }
}
