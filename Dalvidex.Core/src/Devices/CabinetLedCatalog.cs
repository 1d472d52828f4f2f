/*
 * Chooses the LED digit layout for a program image. A stored program record that carries LED data
 * wins; otherwise a built-in table keyed by image hash is used. Each digit pairs a matrix row with
 * a column shift, and the built-in lookup returns null for an image it does not know.
 */
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Devices;

public readonly record struct CabinetLedDigit(int MatrixRow, int ColumnShift);

public static class CabinetLedCatalog
{
    private const string DoubleDeckerMasterImageSha256 =
        "9F067E61851E6F60669F61B95742F7830F7EB586049BCAB8CF02AAFFC631B4E4";

    private static readonly IReadOnlyList<CabinetLedDigit> DoubleDeckerMasterDigits =
    [
        new(0, 16), new(1, 16), new(2, 16), new(3, 16), new(4, 16)
    ];

    /// <summary>
    /// Rows 0 to 7 at shift 16, then the same rows at shift 24: sixteen digits in that order.
    /// </summary>
    private static readonly IReadOnlyList<CabinetLedDigit> STKPrizeDigits =
    [
        new(0, 16), new(1, 16), new(2, 16), new(3, 16), new(4, 16), new(5, 16), new(6, 16), new(7, 16),
        new(0, 24), new(1, 24), new(2, 24), new(3, 24), new(4, 24), new(5, 24), new(6, 24), new(7, 24)
    ];

    public static IReadOnlyList<CabinetLedDigit> ForImage(string imageSha256) =>
        ForImage(imageSha256, ProgramRecordStore.Default);

    public static IReadOnlyList<CabinetLedDigit> ForImage(
        string imageSha256,
        ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // A record that exists but has no LED list also falls through to the built-in tables.
        return store.TryGet(imageSha256, out ProgramRecord? record) &&
               record?.Leds is { } leds
                ? ProgramRecordCatalogAdapter.Leds(leds)
                : BuiltInForImage(imageSha256);
    }

    internal static IReadOnlyList<CabinetLedDigit>? BuiltInForImage(string imageSha256)
    {
        if (CabinetPrograms.Is(imageSha256, DoubleDeckerMasterImageSha256))
        {
            return DoubleDeckerMasterDigits;
        }

        if (CabinetPrograms.Is(imageSha256, CabinetPrograms.SRSTK) ||
            CabinetPrograms.Is(imageSha256, CabinetPrograms.BBSTK))
        {
            return STKPrizeDigits;
        }

        return null;
    }
}
