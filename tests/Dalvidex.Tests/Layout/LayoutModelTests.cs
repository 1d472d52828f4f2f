/*
 * Checks three small layout helpers: reading image sizes from file headers, naming assets as they
 * enter a bundle's store, and the board queries and fitment update on a manifest's ROM bindings.
 */
using Dalvidex.Layout;

namespace Dalvidex.Tests.Layout;

public sealed class LayoutModelTests
{
    [Theory]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 2, 128, 0, 0, 1, 224 }, 640, 480)]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0, 0, 0xFF, 0xC0, 0, 11, 8, 1, 224, 2, 128, 3 }, 640, 480)]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xC4, 0, 1 }, 0, 0)]
    [InlineData(new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a' }, 0, 0)]
    public void Image_sizes_are_read_from_png_and_jpeg_headers(byte[] bytes, int width, int height)
    {
        // A row that expects width 0 stands for a header with no readable size, for which Read
        // returns null.
        Assert.Equal(width == 0 ? null : (width, height), ImageDimensions.Read(bytes));
    }

    [Fact]
    public void Assets_added_under_a_taken_name_are_numbered_and_repeats_are_stored_once()
    {
        var assets = new Dictionary<string, byte[]> { ["art/sprite.png"] = [1] };
        var store = new AssetStore(assets);

        // These bytes are new but their file name is already taken. The folder is dropped, the
        // case is kept and -2 is added, because art/sprite.png counts as the same name.
        Assert.Equal("SPRITE-2.png", store.Add([2], "C:\\photos\\SPRITE.png"));
        // -2 is now taken as well, so the numbering goes on to -3.
        Assert.Equal("sprite-3.png", store.Add([3], "sprite.png"));
        // Bytes that are already stored return the existing name whatever name they are offered
        // under, and they add no entry.
        Assert.Equal("art/sprite.png", store.Add([1], "other.png"));
        Assert.Equal(3, assets.Count);
    }

    [Fact]
    public void The_host_board_is_the_lowest_board_running_a_program_and_a_fitment_sits_on_its_board()
    {
        var fitment = new PlugFitmentOverride { StakeKey = 3 };
        var manifest = new LayoutManifest
        {
            Roms =
            [
                new RomBinding { Role = RomRole.Player, Board = 2 },
                new RomBinding { Role = RomRole.Data, Board = 0 },
                new RomBinding { Role = RomRole.TopBox, Board = 1 },
            ],
        };

        var fitted = manifest.WithBoardFitment(2, fitment);

        // The Data ROM on board 0 runs no program, so the top box on board 1 is the host.
        Assert.Equal((RomRole.TopBox, 1), (manifest.HostBoard()!.Role, manifest.HostBoard()!.Board));
        Assert.Equal([null, null, null], manifest.Roms.Select(rom => rom.Fitment));
        // The fitment lands on the board-2 binding of a new manifest, and the original manifest
        // keeps none.
        Assert.Equal([fitment, null, null], fitted.Roms.Select(rom => rom.Fitment));
        // Fitting an empty override clears the fitment instead of storing it.
        Assert.All(fitted.WithBoardFitment(2, new PlugFitmentOverride()).Roms, rom => Assert.Null(rom.Fitment));
        // Boards come out in number order, each labelled by role: a plain number for the data
        // board, Top box, and Station with its number for the player.
        Assert.Equal(["Board 0", "Top box", "Station 2"], BoardRoster.Boards(manifest.Roms, []).Select(board => BoardRoster.Label(manifest.Roms, board)));
    }
}
