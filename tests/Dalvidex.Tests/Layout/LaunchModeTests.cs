/*
 * Checks the helpers the cabinet viewer relies on at launch. These are the parsing of its
 * command-line overrides, the planning of arcade grid cells and their round trip through the
 * window argument text, and the placing of photo-anchored elements on a background image.
 */
using Dalvidex.Layout;
using Dalvidex.Layout.Modes;

namespace Dalvidex.Tests.Layout;

public sealed class LaunchModeTests
{
    [Fact]
    public void The_viewer_reads_every_cabinet_override_from_its_command_line()
    {
        var request = CabinetModeArguments.Parse(
            ["game.dalvidex", "--kiosk", "--window", "10,-20,632X903", "--autoplay", "--sound", "ON", "--stats", "off", "--skin", "Night", "--skin", "Day"]);

        // The window text accepts a capital X and a negative Y, ON and off are read as switches,
        // and of the two --skin flags the first one is kept.
        Assert.Equal(new CabinetModeRequest(true, new TileRect(10, -20, 632, 903), true, true, false, "Night"), request);
    }

    [Theory]
    [InlineData("--window", "1,2,3x0")]
    [InlineData("--window", "1,2,3,4x5")]
    [InlineData("--sound", "loud")]
    [InlineData("--skin", "--kiosk")]
    public void A_malformed_value_leaves_its_override_unset(string flag, string value)
    {
        // The rows are a zero height, four numbers before the x, a word that is not a switch, and
        // a skin value that is itself a flag. In that last row --kiosk is still read as its own
        // flag, which is why Kiosk is expected to be true only there.
        var request = CabinetModeArguments.Parse([flag, value]);

        Assert.Equal((null, null, null), (request.Window, request.Sound, request.Skin));
        Assert.Equal(value == "--kiosk", request.Kiosk);
    }

    [Fact]
    public void Every_planned_arcade_cell_passes_to_the_viewer_and_back_unchanged()
    {
        var (columns, rows) = ArcadeGrid.SuggestFor(2, 1920, 1080, 1.0);
        // The anchor text is given in capitals with a trailing space, and the expected cells hug
        // the left edge at x = 4.
        var cells = ArcadeGrid.PlanCells(0, 0, 1920, 1080, columns, rows, ArcadeGrid.ParseAnchor("LEFT "), 1.0);

        // The two cells sit side by side, 4 in from each edge with 8 between them: 4 + 632 + 8 =
        // 644, and 1080 - 2 × 4 = 1072.
        Assert.Equal([new TileRect(4, 4, 632, 1072), new TileRect(644, 4, 632, 1072)], cells);
        foreach (var cell in cells)
        {
            Assert.True(ArcadeWindowArgument.TryParse(ArcadeWindowArgument.Format(cell), out var parsed));
            Assert.Equal(cell, parsed);
        }
    }

    [Fact]
    public void An_anchored_element_is_placed_on_the_photograph_wherever_the_photograph_lands()
    {
        LayoutElement[] elements =
        [
            new BackgroundElement { Id = "bg", Image = "photo.jpg", Width = 1280, Height = 1024, Fit = ImageFit.Uniform },
            new ButtonElement { Id = "start", X = 1, Y = 1, Width = 1, Height = 1, PhotoAnchor = new PhotoAnchor { X = 100, Y = 50, Width = 40, Height = 20 } },
        ];

        var derived = PhotoAnchorGeometry.DeriveBoxes(elements, name => name == "photo.jpg" ? (640, 480) : null);

        // Uniform scales the 640x480 photograph by 2, since 1280/640 = 2 is less than 1024/480.
        // That gives 1280x960, centred 32 down in the box, so the anchor (100, 50, 40, 20) becomes
        // (200, 32 + 100, 80, 40).
        Assert.Equal((200d, 132d, 80d, 40d), (derived[1].X, derived[1].Y, derived[1].Width, derived[1].Height));
        // At its own size the 640x480 photograph is centred in the 1280x1024 box, at (320, 272).
        derived = PhotoAnchorGeometry.DeriveBoxes([(BackgroundElement)elements[0] with { Fit = ImageFit.None }, elements[1]], _ => (640, 480));
        Assert.Equal((420d, 322d, 40d, 20d), (derived[1].X, derived[1].Y, derived[1].Width, derived[1].Height));
        // When no image size is known, DeriveBoxes returns the input array itself.
        Assert.Same(elements, PhotoAnchorGeometry.DeriveBoxes(elements, _ => null));
    }
}
