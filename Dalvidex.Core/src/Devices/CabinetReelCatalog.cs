/*
 * Works out how many symbols each reel position holds for a program image. A stored record's reel
 * list takes priority. Next come mined reel strips patched over the built-in counts, and otherwise
 * one of two built-in six-position tables is used.
 */
using System.Linq;
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Devices;

public static class CabinetReelCatalog
{
    public const string DoubleDeckerMasterImageSha256 =
        "9F067E61851E6F60669F61B95742F7830F7EB586049BCAB8CF02AAFFC631B4E4";

    public const string DoubleDeckerStationImageSha256 =
        "8D88C559CED24C98581A509D2E9C1CE4104C59F52764894CC8CF42FE81EA76C5";

    public const string PTPImageSha256 =
        "D0DA4CFD92F4ABF58EAE73B26CCEC8517223E7A9B61DA1FA5F537885C2440E9E";

    /// <summary>
    /// Three positions of 16 followed by three of 8; every image except the double-decker master
    /// uses it.
    /// </summary>
    private static readonly IReadOnlyList<int> MainGameOverTopBox =
    [
        16, 16, 16, 8, 8, 8
    ];

    private static readonly IReadOnlyList<int> SixTopBoxReels =
    [
        8, 8, 8, 8, 8, 8
    ];

    public static IReadOnlyList<int> ForImage(string imageSha256) =>
        ForImage(imageSha256, ProgramRecordStore.Default);

    /// <summary>
    /// Installed reel counts for a live ProgramRecord, falling back to the built-in topology.
    /// </summary>
    public static IReadOnlyList<int> ForImage(string imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // A missing or null record skips both the reel and the strip data.
        if (!store.TryGet(imageSha256, out ProgramRecord? record) || record is null)
        {
            return BuiltInForImage(imageSha256);
        }

        IReadOnlyList<ProgramReelDefinition>? reels = record.Reels;
        if (reels is not null)
        {
            return ProgramRecordCatalogAdapter.ReelCounts(reels);
        }

        // Without reels, override only the built-in positions that mined strips actually address.
        ProgramReelStripTable? strips = record.Strips;
        return strips is null ? BuiltInForImage(imageSha256) : FromMinedStrips(strips, BuiltInForImage(imageSha256));
    }

    // Start from the invariant table, replace the positions the mined strips address, and reject
    // anything implausible back to the invariant's value.
    private static IReadOnlyList<int> FromMinedStrips(
        ProgramReelStripTable strips,
        IReadOnlyList<int> fallback)
    {
        // Works on a copy, so patching never alters the shared built-in list.
        int[] counts = fallback.ToArray();
        foreach (ProgramReelStripDefinition strip in strips.Strips)
        {
            // The bounds check keeps the index inside the fallback's length. SymbolCount > 0 is
            // tested before the modulo, so a zero count cannot divide by zero. Example: 12 passes
            // because 48 % 12 is 0, and 20 fails because 48 % 20 is 8. A later strip with the same
            // index overwrites an earlier one.
            if (strip.RomReelIndex >= 0 &&
                strip.RomReelIndex < counts.Length &&
                strip.SymbolCount > 0 &&
                48 % strip.SymbolCount == 0)
            {
                counts[strip.RomReelIndex] = strip.SymbolCount;
            }
        }

        return Array.AsReadOnly(counts);
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison; a null or unknown hash selects the 16/16/16/8/8/8
    /// table.
    /// </summary>
    internal static IReadOnlyList<int> BuiltInForImage(string imageSha256) =>
        string.Equals(imageSha256, DoubleDeckerMasterImageSha256, StringComparison.OrdinalIgnoreCase)
            ? SixTopBoxReels
            : MainGameOverTopBox;
}
