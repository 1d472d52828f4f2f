/*
 * Drives LayoutEditModel edits and an EditActionStack together and checks undo and redo. The cases
 * are a pushed replace action followed by a model commit as separate steps, a capacity that drops
 * the oldest step, and a new push that clears redo. They also cover removals restored to their old
 * indices, and a reorder that moves a selection as a block while bad orders leave the model as it
 * was.
 */
using Dalvidex.Editing;
using Dalvidex.Layout;

namespace Dalvidex.Tests.Editing;

/// <summary>Edits made through the model and recorded on the undo stack, as the editor window joins them.</summary>
public sealed class EditHistoryTests
{
    /// <summary>
    /// Three elements, in the order back, lamp, start, which the tests read through Order.
    /// </summary>
    private static LayoutEditModel Model() => new(new LayoutManifest
    {
        Id = "test",
        Name = "Test",
        CanvasWidth = 1000,
        CanvasHeight = 800,
        Elements =
        [
            new BackgroundElement { Id = "back", Width = 1000, Height = 800 },
            new LampElement { Id = "lamp", Lamp = "hold-1", X = 10, Y = 10, Width = 100, Height = 40 },
            new ButtonElement { Id = "start", Input = "start", X = 200, Y = 10, Width = 120, Height = 72 },
        ],
    });

    private static string[] Order(LayoutEditModel model) => [.. model.Elements.Select(element => element.Id)];

    [Fact]
    public void A_move_and_a_committed_replace_undo_and_redo_in_turn()
    {
        var model = Model();
        var undo = new EditActionStack(50);
        undo.ResetToCurrent(model);
        var before = model.Find("lamp")!;
        model.SetBounds("lamp", new ElementBounds(300, 200, 100, 40));
        // The action is pushed after SetBounds has already run, holding the element as it was
        // before and as it is now.
        undo.Push(new ElementReplaceAction(model, [(before, model.Find("lamp")!)]));
        model.Commit(this, (LampElement)model.Find("lamp")! with { Caption = "HOLD" });

        // Only the replace was pushed, yet the test expects the first Undo to take back the
        // caption and keep the move. The stack thus holds the Commit as a later step of its own
        // once ResetToCurrent has tied it to the model.
        Assert.True(undo.Undo());
        Assert.Equal((300d, null), (model.Find("lamp")!.X, ((LampElement)model.Find("lamp")!).Caption));
        Assert.True(undo.Undo());
        Assert.Equal(before, model.Find("lamp"));
        Assert.False(undo.Undo());
        Assert.True(undo.Redo() && undo.Redo());
        Assert.Equal((300d, "HOLD"), (model.Find("lamp")!.X, ((LampElement)model.Find("lamp")!).Caption));
        Assert.False(undo.CanRedo);
    }

    [Fact]
    public void A_new_step_forgets_what_could_be_redone_and_the_oldest_step_falls_off()
    {
        var model = Model();
        var undo = new EditActionStack(2);
        foreach (var path in new[] { "bell-1", "bell-2", "bell-3" })
        {
            var previous = model.ReelThemePath("bell");
            model.SetReelTheme("bell", path);
            undo.Push(new ReelThemeAction(model, "bell", previous, path));
        }

        // Capacity 2 kept only the last two of three steps. Undoing both returns to bell-1, the
        // value the dropped first step set, and a third Undo has nothing left.
        Assert.True(undo.Undo() && undo.Undo());
        Assert.False(undo.Undo());
        // The theme is read back under BELL, so theme keys match without regard to case.
        Assert.Equal("bell-1", model.ReelThemePath("BELL"));
        Assert.True(undo.Redo());
        model.SetReelTheme("bell", null);
        // Pushing a step after the Redo discards the redo to bell-3 that was still open.
        undo.Push(new ReelThemeAction(model, "bell", "bell-2", null));
        Assert.False(undo.Redo());
        Assert.True(undo.Undo());
        Assert.Equal("bell-2", model.ReelThemePath("bell"));
    }

    [Fact]
    public void Deleted_elements_come_back_in_their_own_slots_and_added_ones_go_again()
    {
        var model = Model();
        var undo = new EditActionStack(50);
        undo.ResetToCurrent(model);
        // As the delete command does: every index is taken before anything is removed.
        var removed = new[] { "start", "back" }.Select(id => (model.IndexOf(id), model.Find(id)!)).ToList();
        foreach (var (_, element) in removed)
        {
            model.Remove(element.Id);
        }

        undo.Push(new ElementAddRemoveAction(model, removed, added: false));
        var copy = model.Find("lamp")! with { Id = ElementId.New() };
        // The add action is built before model.Add, with index Count, which is the slot the copy
        // is appended to.
        undo.Push(new ElementAddRemoveAction(model, [(model.Elements.Count, copy)], added: true));
        model.Add(copy);
        var label = new TextLabelElement { Id = ElementId.New(), Text = "Cut from the photo" };
        model.ModifyAs(this, "Text", () => model.Add(label, 0));
        Assert.Equal([label.Id, "lamp", copy.Id], Order(model));

        // These two undos take back the label added inside ModifyAs and then the copied lamp. The
        // next one puts start and back back at indices 2 and 0.
        Assert.True(undo.Undo() && undo.Undo());
        Assert.Equal(["lamp"], Order(model));
        Assert.True(undo.Undo());
        Assert.Equal(["back", "lamp", "start"], Order(model));
        Assert.True(undo.Redo() && undo.Redo());
        Assert.Equal(["lamp", copy.Id], Order(model));
    }

    [Fact]
    public void A_selection_steps_forward_as_one_block_and_a_bad_order_changes_nothing()
    {
        var model = Model();
        var undo = new EditActionStack(50);
        var before = Order(model);
        // The list runs from back to front, so stepping back and lamp towards the front moves both
        // together past start.
        var after = ElementOrder.MoveSelectionOneStep(before, ["back", "lamp"], towardsFront: true);
        model.Reorder(after);
        undo.Push(new ElementOrderAction(model, before, after));

        Assert.Equal(["start", "back", "lamp"], Order(model));
        Assert.True(undo.Undo());
        Assert.Equal(before, Order(model));
        // start is already frontmost, so the order comes back unchanged.
        Assert.Equal(before, ElementOrder.MoveSelectionOneStep(before, ["start"], towardsFront: true));
        // A missing id, an unknown id and a duplicate each throw, and the last assertion shows
        // none of them changed the model.
        Assert.Throws<ArgumentException>(() => model.Reorder(["lamp", "start"]));
        Assert.Throws<ArgumentException>(() => model.Reorder(["lamp", "start", "gone"]));
        Assert.Throws<ArgumentException>(() => model.Reorder(["lamp", "lamp", "start"]));
        Assert.Equal(before, Order(model));
    }
}
