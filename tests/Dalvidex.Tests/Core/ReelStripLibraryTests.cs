/*
 * Loads a reel-strip catalogue from a JSON file written for the test and picks the program whose
 * image matches. It then checks how MapPosition turns a stepper position on reel 0 into the stops
 * in view, the payline index and the scroll fraction. It also checks that MapPosition throws once
 * its third argument no longer matches the strip.
 */
using Dalvidex.Core.Programs;
using Dalvidex.Core.Reels;

namespace Dalvidex.Tests.Core;

public class ReelStripLibraryTests
{
    private const string Image = "0A1B";

    [Fact]
    public void ForImage_MapsAPositionToThePaylineSymbolAndItsNeighbours()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "reel-strips.json");
        File.WriteAllText(path, $$"""
            {
              "symbols": { "fruit": {
                "A": { "kind": "fruit", "asset": "a.png" }, "B": { "kind": "fruit", "asset": "b.png" },
                "C": { "kind": "fruit", "asset": "c.png" }, "D": { "kind": "bar", "asset": "d.png" } } },
              "programs": { "game": { "image": "{{Image}}", "reels": {
                "left": { "symbols": "fruit", "symbolCount": 4, "romReelIndex": [0], "restingStep": 1,
                          "strips": [ [ "A", "B", "C", "D" ] ] } } } },
              "fallback": "game"
            }
            """);
        var store = new ProgramRecordStore(Path.Combine(folder, "user"), Path.Combine(folder, "shipped"));

        // The image is looked up in lower case although the JSON declares it in upper case, so
        // ForImage has to match it without regard to case.
        var catalog = ReelStripLibrary.Load(path).ForImage(Image.ToLowerInvariant(), store);
        // The folder is gone before any mapping, so every assertion below runs on what Load and
        // ForImage have already read.
        Directory.Delete(folder, recursive: true);

        // Resting on step 1 is travel 0, which puts the last stop on the payline; four more steps
        // move back one stop and a third of the way into the next.
        var resting = catalog.MapPosition(0, 1, 4, 3);
        Assert.Equal(("C", "D", "A", "B", 3, 0.0),
            (resting.Above, resting.Payline, resting.Below, resting.Following, resting.PaylineIndex, resting.ScrollFraction));
        // Four steps from the resting step are one stop and a third, so the payline index drops
        // from 3 to 2, putting C on the line with 1/3 left over as the fraction.
        var moved = catalog.MapPosition(0, 5, 4, 3);
        Assert.Equal(("C", 2), (moved.Payline, moved.PaylineIndex));
        Assert.Equal(1.0 / 3, moved.ScrollFraction, 6);
        // Only the third argument changes, from the strip's symbolCount of 4 to 5, and that alone
        // makes the call throw.
        Assert.Throws<ArgumentException>(() => catalog.MapPosition(0, 5, 5, 3));
    }
}
