/*
 * Checks the editor's tools one at a time: the format painter's outcomes and what it copies, grid
 * and alignment-guide snapping, and scaling a member inside a resized group. It also covers
 * classifying a captured key chord, describing chords, and finding another button that already
 * holds one.
 */
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.Tests.Editing;

public sealed class EditingToolsTests
{
    [Fact]
    public void The_format_painter_paints_a_like_element_and_refuses_an_unlike_one()
    {
        var model = new LayoutEditModel(new LayoutManifest
        {
            CanvasWidth = 1000,
            CanvasHeight = 800,
            Elements =
            [
                new LampElement { Id = "a", Lamp = "hold-1", Width = 80, Height = 30, OnColour = "#FF0000", Shape = LampShape.Round },
                new LampElement { Id = "b", Lamp = "hold-2", X = 200, Y = 50, Width = 100, Height = 40 },
                new ButtonElement { Id = "c", Input = "start", Width = 80, Height = 30 },
            ],
        });
        var painter = new FormatPainter();

        // Before Arm, Apply reports NotArmed whatever the target.
        Assert.Equal(FormatPaintOutcome.NotArmed, painter.Apply(model, "b", out _, out _));
        Assert.True(painter.Arm(model, "a"));
        // A button is not a lamp, so painting it from lamp a is refused; clicking the source
        // itself reports SourceClicked.
        Assert.Equal(FormatPaintOutcome.TypeMismatch, painter.Apply(model, "c", out _, out _));
        Assert.Equal(FormatPaintOutcome.SourceClicked, painter.Apply(model, "a", out _, out _));
        Assert.Equal(FormatPaintOutcome.Applied, painter.Apply(model, "b", out var before, out var after));
        var painted = (LampElement)model.Find("b")!;
        // b takes a's colour, shape and size (80 by 30) but keeps its own position (200, 50) and
        // its lamp binding.
        Assert.Equal(("#FF0000", LampShape.Round, 200d, 50d, 80d, 30d, "hold-2"),
            (painted.OnColour, painted.Shape, painted.X, painted.Y, painted.Width, painted.Height, painted.Lamp));
        // The before and after elements Apply hands out are exactly what an ElementReplaceAction
        // needs to take the paint back.
        new ElementReplaceAction(model, [(before!, after!)]).Undo();
        Assert.Equal(before, model.Find("b"));

        Assert.Equal(FormatPaintOutcome.Applied, painter.ApplyToSelection(model, ["a", "b", "c"], out var pairs, out var unlike));
        // Source a is left out, b is painted and c is counted as unlike, and the result is still
        // Applied. With only a and c selected nothing is like the source, so the result is
        // TypeMismatch.
        Assert.Equal((1, 1), (pairs.Count, unlike));
        Assert.Equal(FormatPaintOutcome.TypeMismatch, painter.ApplyToSelection(model, ["a", "c"], out _, out _));
        model.Remove("a");
        // Once the source is removed, Apply reports SourceMissing and the painter disarms.
        Assert.Equal(FormatPaintOutcome.SourceMissing, painter.Apply(model, "b", out _, out _));
        Assert.False(painter.IsArmed);
    }

    [Fact]
    public void A_drag_snaps_to_the_grid_and_to_guides()
    {
        // 12 and 4 move up to 16 and 8, the nearest multiples of 8 when halves round up.
        Assert.Equal(new ElementBounds(16, 8, 10, 10), GridSnap.SnapPosition(new ElementBounds(12, 4, 10, 10)));
        // The box's position rounds to 0 while its size goes up to whole steps: 10 to 16 and 2 to
        // 8.
        Assert.Equal(new ElementBounds(0, 0, 16, 8), GridSnap.SnapBox(new ElementBounds(3, 1, 10, 2)));

        ElementBounds[] others = [new(200, 100, 50, 50)];
        var size = new ElementBounds(0, 0, 100, 40);
        // The left edge is 4 from the other element's left edge, the middle 2 from the canvas's.
        Assert.Equal(new GuideSnap(200, 480, 200, 500), AlignmentGuides.Snap(size, 204, 478, others, 1000, 1000));
        // Far from any edge or middle, the position stays as given and no guide is reported.
        Assert.Equal(new GuideSnap(350, 300, null, null), AlignmentGuides.Snap(size, 350, 300, others, 1000, 1000));
    }

    [Fact]
    public void A_member_scales_with_its_group_and_a_flat_group_only_moves()
    {
        // Width scales by 200/100 = 2, so x 25 becomes 50 + 25 × 2 = 100 and the width becomes 20.
        // The group's height is 0, so the member only moves down by 10, to y 20, and keeps its
        // height of 5.
        Assert.Equal(
            new ElementBounds(100, 20, 20, 5),
            ProportionalResize.ScaleWithin(new ElementBounds(25, 10, 10, 5), new ElementBounds(0, 0, 100, 0), new ElementBounds(50, 10, 200, 30)));
    }

    [Theory]
    [InlineData(16, 0, null, KeyChordCaptureOutcome.Ignored)]
    [InlineData(27, 1, "Start", KeyChordCaptureOutcome.Cancelled)]
    [InlineData(83, 5, "Start", KeyChordCaptureOutcome.Reserved)]
    [InlineData(32, 0, "Start", KeyChordCaptureOutcome.Conflict)]
    [InlineData(83, 3, null, KeyChordCaptureOutcome.Accepted)]
    public void A_captured_key_is_classified(int key, int modifiers, string? holder, KeyChordCaptureOutcome expected)
    {
        // The lambda answers every lookup with the row's holder. The assertions expect a chord
        // back only when Accepted and the holder's name only on Conflict, so Cancelled and
        // Reserved win over a holder.
        var outcome = KeyChordRules.Classify(key, modifiers, (_, _) => holder, out var chord, out var label);

        Assert.Equal(expected, outcome);
        Assert.Equal(expected == KeyChordCaptureOutcome.Accepted ? new KeyChord(key, modifiers) : null, chord);
        Assert.Equal(expected == KeyChordCaptureOutcome.Conflict ? holder : null, label);
    }

    [Fact]
    public void Chords_are_described_and_found_on_other_buttons()
    {
        Assert.Equal("Ctrl+Shift+S", KeyChordRules.Describe(new KeyChord(83, 5)));
        // Modifier value 10 is written Alt+Win, and a key with no name falls back to its hex code.
        Assert.Equal("Alt+Win+Num 5", KeyChordRules.Describe(101, 10));
        Assert.Equal("key 0xFF", KeyChordRules.Describe(255, 0));
        Assert.Equal("(none)", KeyChordRules.Describe(null));
        LayoutElement[] buttons =
        [
            new ButtonElement { Id = "a", Key = new KeyChord(32, 0) },
            new ButtonElement { Id = "b", Key = new KeyChord(32, 0) },
        ];
        // The asking button a is skipped, so the match is b; the same key with other modifiers is
        // no conflict.
        Assert.Equal("b", KeyChordRules.FindConflict(buttons, "a", 32, 0)?.Id);
        Assert.Null(KeyChordRules.FindConflict(buttons, "a", 32, 1));
    }
}
