/*
 * Checks how a cabinet skin restyles layout elements. Resolve lays a skin's overrides over the
 * base manifest, and Capture turns an element's look into such an override. ApplyEdit routes an
 * edit made while a skin is shown: a change of look goes into that skin, and a change of wiring
 * goes into the base element. Each test builds a fresh manifest from Skinned, so no test sees
 * another's edits.
 */
using Dalvidex.Layout;

namespace Dalvidex.Tests.Layout;

public sealed class CabinetSkinVisualsTests
{
    private static readonly Guid Night = Guid.NewGuid();
    private static readonly Guid Day = Guid.NewGuid();

    /// <summary>
    /// This is the shared base lamp. The Night skin captures a copy of it with a different on
    /// colour and no corner rounding, so Resolve has to merge those values over the base while
    /// keeping the lamp's binding.
    /// </summary>
    private static readonly LampElement Lamp = new() { Id = "lamp", Lamp = "hold-1", OnColour = "#FF0000", CornerRadius = 4, Width = 60, Height = 40 };

    private static LayoutManifest Skinned() => new()
    {
        Id = "skins",
        BackgroundColour = "#000000",
        Elements = [Lamp, new TextLabelElement { Id = "text", Text = "Hi" }],
        Skins =
        [
            new CabinetSkin { Id = Night, Name = "Night", BackgroundColour = "#111111", Overrides = [CabinetSkinVisuals.Capture(Lamp with { OnColour = "#00FF00", CornerRadius = 0 }, Lamp.Id)] },
            new CabinetSkin { Id = Day, Name = "Day", Overrides = [new SkinElementOverride { ElementId = "text", Visuals = new() { ["hideInViewMode"] = true } }] },
        ],
    };

    [Fact]
    public void A_skin_shows_its_own_look_of_an_element_over_the_base()
    {
        var manifest = Skinned();

        var night = CabinetSkinVisuals.Resolve(manifest, Night);
        var day = CabinetSkinVisuals.Resolve(manifest, Day);

        var lamp = Assert.IsType<LampElement>(night.Elements[0]);
        Assert.Equal(("#00FF00", 0d, "hold-1"), (lamp.OnColour, lamp.CornerRadius, lamp.Lamp));
        Assert.Equal("#111111", night.BackgroundColour);
        // An element that has no override comes back as the very same instance, not a copy.
        Assert.Same(manifest.Elements[1], night.Elements[1]);
        // Day's raw hideInViewMode flag comes out as Visible false. Day has no background of its
        // own, so it keeps the base background.
        Assert.False(day.Elements[1].Visible);
        Assert.Equal("#000000", day.BackgroundColour);
        // With no skin id, or with an id that no skin has, Resolve hands back the manifest object
        // itself.
        Assert.Same(manifest, CabinetSkinVisuals.Resolve(manifest, null));
        Assert.Same(manifest, CabinetSkinVisuals.Resolve(manifest, Guid.NewGuid()));
    }

    [Fact]
    public void An_edit_under_a_skin_changes_that_skin_and_only_a_rewiring_reaches_the_base()
    {
        var manifest = Skinned();
        var shown = (LampElement)CabinetSkinVisuals.Resolve(manifest.Elements[0], CabinetSkinVisuals.Find(manifest, Night));

        // Changing the off colour is a change of look, so it goes into the Night override and
        // leaves the base elements and the Day skin as the same instances.
        var restyled = CabinetSkinVisuals.ApplyEdit(manifest, Night, shown with { OffColour = "#0000FF" });
        // Changing the lamp binding is wiring, so it lands on the base element instead of the
        // skin.
        var rewired = CabinetSkinVisuals.ApplyEdit(manifest, Night, shown with { Lamp = "hold-2" });

        Assert.Same(manifest.Elements, restyled.Elements);
        Assert.Same(manifest.Skins[1], restyled.Skins[1]);
        var lamp = (LampElement)CabinetSkinVisuals.Resolve(restyled, Night).Elements[0];
        Assert.Equal(("#0000FF", "#00FF00"), (lamp.OffColour, lamp.OnColour));
        Assert.Equal("hold-2", ((LampElement)rewired.Elements[0]).Lamp);
        // The rewired base lamp keeps its own red on colour; the skin's green is not copied down
        // into it.
        Assert.Equal("#FF0000", ((LampElement)rewired.Elements[0]).OnColour);
        // An edit that changes nothing returns the same manifest instance.
        Assert.Same(manifest, CabinetSkinVisuals.ApplyEdit(manifest, Night, shown));
    }

    [Fact]
    public void An_element_a_skin_has_not_restyled_gets_an_override_of_its_own()
    {
        var manifest = Skinned();
        var text = (TextLabelElement)manifest.Elements[1];

        var edited = CabinetSkinVisuals.ApplyEdit(manifest, Night, text with { FontSize = 40 });

        // The text label had no Night override, so a new one is appended after the lamp's, while
        // the base label keeps a font size of 18.
        Assert.Equal(["lamp", "text"], edited.Skins[0].Overrides.Select(item => item.ElementId));
        Assert.Equal(40, ((TextLabelElement)CabinetSkinVisuals.Resolve(edited, Night).Elements[1]).FontSize);
        Assert.Equal(18, ((TextLabelElement)edited.Elements[1]).FontSize);
    }
}
