using Dalvidex.Editing;
using Dalvidex.Layout;
using Dalvidex.WinUI;
using Dalvidex.WinUI.Rendering;

namespace Dalvidex.Tests.App;

/// <summary>
/// The non-UI rules the tool windows and the editor rest on: sprite keying and cropping, reel
/// window fitting, the layouts factory reset and the snapshot archive.
/// </summary>
public sealed class WindowsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalvidex-windows-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>A width x height BGRA image of one opaque colour.</summary>
    private static byte[] Fill(int width, int height, byte blue, byte green, byte red)
    {
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (blue, green, red, 255);
        }
        return pixels;
    }

    private static void Paint(byte[] pixels, int width, int x, int y, byte blue, byte green, byte red)
    {
        int at = (y * width + x) * 4;
        (pixels[at], pixels[at + 1], pixels[at + 2]) = (blue, green, red);
    }

    [Fact]
    public void ChromaKeyClearsTheBackingReachedFromTheEdgeAndKeepsTheSprite()
    {
        // A green 7x7 backing with a red ring from (1,1) to (5,5); the ring encloses green at (3,3).
        var pixels = Fill(7, 7, 0, 250, 0);
        for (int i = 1; i <= 5; i++)
        {
            foreach (var (x, y) in new[] { (i, 1), (i, 5), (1, i), (5, i) })
            {
                Paint(pixels, 7, x, y, 0, 0, 255);
            }
        }
        // JPEG-like noise on the backing stays within the tolerance.
        Paint(pixels, 7, 6, 3, 10, 235, 12);

        Assert.True(ChromaKey.TryKeyBackground(pixels, 7, 7, 40));

        byte Alpha(int x, int y) => pixels[(y * 7 + x) * 4 + 3];
        Assert.Equal(0, Alpha(0, 0));
        Assert.Equal(0, Alpha(6, 3));
        Assert.Equal(255, Alpha(1, 1));
        Assert.Equal(255, Alpha(5, 3));
        Assert.Equal(255, Alpha(3, 3));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ChromaKeyLeavesAnImageWithoutAFlatOpaqueBackingUntouched(bool transparentCorner)
    {
        var pixels = Fill(4, 4, 200, 200, 200);
        if (transparentCorner)
        {
            pixels[3] = 0;
        }
        else
        {
            Paint(pixels, 4, 3, 3, 0, 0, 0);
        }
        var before = (byte[])pixels.Clone();

        Assert.False(ChromaKey.TryKeyBackground(pixels, 4, 4, 40));
        Assert.Equal(before, pixels);
    }

    [Theory]
    // A 100x50 photo drawn Uniform in a 200x200 box: two canvas units a pixel, starting 50 down.
    [InlineData(20, 70, 40, 20, 10, 10, 20, 10)]
    // Edges between pixels widen outwards.
    [InlineData(21, 71, 2, 2, 10, 10, 2, 2)]
    // Hanging over the photo's left and top edges, held to them.
    [InlineData(-10, 40, 30, 30, 0, 0, 10, 10)]
    public void CropMappingTakesTheCanvasBoxToThePhotosPixels(
        double x, double y, double width, double height, int left, int top, int cropWidth, int cropHeight)
    {
        Assert.Equal((left, top, cropWidth, cropHeight),
            BitmapCropMapping.ToPixelRect(x, y, width, height, 0, 0, 200, 200, ImageFit.Uniform, 100, 50));
    }

    [Fact]
    public void CropMappingOfABoxBesideThePhotoHasNoArea()
    {
        // Above the drawn photo, in the box's empty band.
        var (_, _, width, height) = BitmapCropMapping.ToPixelRect(20, 0, 40, 40, 0, 0, 200, 200, ImageFit.Uniform, 100, 50);
        Assert.True(width <= 0 || height <= 0);
    }

    [Fact]
    public void CropReconstructionMeasuresTheOtherStatesCropOnTheCanvas()
    {
        var box = new ElementBounds(20, 70, 40, 20);
        var dark = new PhotoAnchor { X = 10, Y = 10, Width = 20, Height = 10 };

        Assert.Equal(0, CropReconstruction.MaximumCanvasDeviation(box, dark, dark with { }));
        // One pixel to the right is two canvas units.
        Assert.Equal(2, CropReconstruction.MaximumCanvasDeviation(box, dark, dark with { X = 11 }));
    }

    [Theory]
    [InlineData(90, 30, 100, 70)]
    [InlineData(10, 150, 100, 0)]
    public void ExtractRegionsMovesTheRegionOntoThePhotoKeepingItsSize(int left, int width, double area, double x)
    {
        var placed = ExtractRegions.WellPlaced(left, 0, width, 10, area, 100);
        Assert.Equal(x, placed.X);
        Assert.Equal(Math.Min(width, area), placed.Width);
    }

    [Theory]
    [InlineData(3.0, 2, 5, 1.0)]
    [InlineData(4.0, 3, 7, 1.5)]
    public void ReelWindowCentresTheWinLineCellAndCoversAScrollOfOneSymbol(
        double symbolsInView, int payline, int cells, double parked)
    {
        Assert.Equal(payline, ReelWindowFit.PaylineCellIndex(symbolsInView));
        Assert.Equal(cells, ReelWindowFit.CellCount(symbolsInView));
        Assert.Equal(parked, ReelWindowFit.ParkedStripOffset(symbolsInView));
        // At rest the win-line cell's centre is the window's centre, and a strip scrolled by up to
        // a whole symbol still covers the window top and bottom.
        Assert.Equal(symbolsInView / 2, payline + 0.5 - parked);
        Assert.True(1 - parked <= 0);
        Assert.True(cells - parked >= symbolsInView);
    }

    [Fact]
    public void FittingAReelWindowKeepsItsWinLine()
    {
        // 145 wide less the 2 border is 143, so 100.1 a symbol and 300.3 for three, plus the border.
        var (y, height) = ReelWindowFit.FitBoxHoldingWinLine(100, 200, 145, 3);
        Assert.Equal(302.3, height, 6);
        Assert.Equal(200, y + height / 2, 6);
    }

    [Fact]
    public void FactoryResetCopiesTheShippedLayoutsIntoTheLayoutsFolder()
    {
        string shipped = Directory.CreateDirectory(Path.Combine(_folder, "shipped")).FullName;
        string library = Path.Combine(_folder, "library");
        foreach (var (name, text) in new[] { ("club.dalvidex", "club"), ("deck.dalvidex", "deck"), ("same.dalvidex", "same") })
        {
            File.WriteAllText(Path.Combine(shipped, name), text);
        }
        Directory.CreateDirectory(library);
        File.WriteAllText(Path.Combine(library, "deck.dalvidex"), "edited");
        File.WriteAllText(Path.Combine(library, "same.dalvidex"), "same");
        File.WriteAllText(Path.Combine(library, "mine.dalvidex"), "mine");

        LayoutResetSummary summary = BundleRepository.FactoryResetLayouts(
            Directory.GetFiles(shipped).OrderBy(path => path).ToList(), library);

        Assert.Equal(new[] { "club.dalvidex", "deck.dalvidex" }, summary.Updated.Select(Path.GetFileName));
        Assert.Equal(new[] { "same.dalvidex" }, summary.Unchanged.Select(Path.GetFileName));
        Assert.Equal("club", File.ReadAllText(Path.Combine(library, "club.dalvidex")));
        Assert.Equal("deck", File.ReadAllText(Path.Combine(library, "deck.dalvidex")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(library, "mine.dalvidex")));
    }

    [Fact]
    public void SnapshotArchiveListsStatesAndBatteriesNewestFirst()
    {
        var older = new DateTime(2024, 1, 31, 14, 22, 5);
        string state = ArchivedSnapshot.NewPath(_folder, battery: false, older);
        string battery = ArchivedSnapshot.NewPath(_folder, battery: true, older.AddMinutes(1));
        File.WriteAllBytes(state, new byte[10]);
        File.WriteAllBytes(battery, new byte[20]);
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "not a snapshot");
        File.SetLastWriteTime(state, older);
        File.SetLastWriteTime(battery, older.AddMinutes(1));

        ArchivedSnapshot[] archive = ArchivedSnapshot.Scan(_folder);

        Assert.Equal(new[] { (battery, true), (state, false) }, archive.Select(item => (item.Path, item.IsBattery)));
        Assert.Equal("state-20240131-142205-000.state", Path.GetFileName(state));
        // A second save within the same second keeps a file of its own.
        Assert.NotEqual(state, ArchivedSnapshot.NewPath(_folder, battery: false, older.AddMilliseconds(500)));
        Assert.Empty(ArchivedSnapshot.Scan(Path.Combine(_folder, "none")));
    }
}
