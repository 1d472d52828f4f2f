using Dalvidex.Core.Memory;
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Soak;

/// <summary>The cabinet's credit meters in bus RAM, by product.</summary>
///
/// <remarks>
/// Each layout below is recorded in bus RAM recovered from the running product. An image
/// with neither its own record nor a traced layout falls back to the PTP layout.
/// </remarks>
public sealed record CabinetMeterMap
{
    /// <summary>Bus address of the stake meter, or null when the product has none mapped.</summary>
    public uint? StakeAddress { get; init; }

    /// <summary>Bus address of the credit meter, or null when the product has none mapped.</summary>
    public uint? CreditAddress { get; init; }

    /// <summary>Bus address of the bank meter (prizes paid), or null when the product has none mapped.</summary>
    public uint? BankAddress { get; init; }

    /// <summary>Bus address of the device-error byte, or null when the product has none mapped.</summary>
    public uint? DeviceErrorAddress { get; init; }

    /// <summary>Bus address of the percentage-key word, or null when the product has none mapped.</summary>
    public uint? PercentageKeyAddress { get; init; }

    /// <summary>Bus address of the asked payback percentage, or null when the product has none mapped.</summary>
    public uint? AimPercentAddress { get; init; }

    /// <summary>
    /// The map for the cabinet's built-in programmes: the Double Decker layout for that
    /// image, and the PTP layout for every other.
    /// </summary>
    ///
    /// <remarks>
    /// This is the fallback described on <see cref="CabinetOfferRamMap.BuiltInForImage(string)"/>:
    /// a map the endpoint recorded still wins over it.
    /// </remarks>
    internal static CabinetMeterMap BuiltInForImage(string imageSha256)
        => Devices.CabinetPrograms.Is(imageSha256, Devices.CabinetPrograms.DoubleDeckerStation)
            ? DoubleDeckerStation
            : PTP;

    /// <summary>The map a running system should use for the image it was built from.</summary>
    /// <remarks>
    /// Overloads rather than a default argument: the default expresses where a running
    /// system stands, and so does not belong inside the contract that serves them all.
    /// </remarks>
    public static CabinetMeterMap ForImage(string imageSha256)
        => ForImage(imageSha256, ProgramRecordStore.Default);

    /// <summary>The map for an image, from the records a host handed this store.</summary>
    /// <remarks>
    /// The image's own record when it carries a money map, then the built-in Double Decker
    /// layout, then the PTP layout — the same question, with the index passed in rather than read.
    ///
    /// This is the seam tests take: a host may pass the store it read; Dalvidex.Core should not
    /// reopen that database behind the caller's back.
    /// </remarks>
    public static CabinetMeterMap ForImage(string imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        return store.TryGet(imageSha256, out var record) && record?.Money is { } money
            ? ProgramRecordCatalogAdapter.Money(money)
            : BuiltInForImage(imageSha256);
    }

    /// <summary>The map for an image, together with where it came from.</summary>
    /// <remarks>
    /// Returns <see langword="false"/> when the image has neither its own record nor one of the
    /// traced layouts; <paramref name="map"/> is then the PTP layout and
    /// <paramref name="provenance"/> is empty.
    /// </remarks>
    public static bool TryForImage(string imageSha256, out CabinetMeterMap map, out string provenance)
        => TryForImage(imageSha256, ProgramRecordStore.Default, out map, out provenance);

    /// <summary><see cref="TryForImage(string, out CabinetMeterMap, out string)"/>, reading only <paramref name="store"/>.</summary>
    public static bool TryForImage(
        string imageSha256, ProgramRecordStore store, out CabinetMeterMap map, out string provenance)
    {
        ArgumentNullException.ThrowIfNull(store);

        if (store.TryGet(imageSha256, out var record) && record?.Money is { } money)
        {
            map = ProgramRecordCatalogAdapter.Money(money);
            provenance = "the programme's own record";
            return true;
        }

        // The traced layouts, each named by where it came from.
        if (Devices.CabinetPrograms.Is(imageSha256, Devices.CabinetPrograms.DoubleDeckerStation))
        {
            map = DoubleDeckerStation;
            provenance = "the traced Double Decker station addresses";
            return true;
        }

        if (Devices.CabinetPrograms.Is(imageSha256, Devices.CabinetPrograms.PTP))
        {
            map = PTP;
            provenance = "the traced PTP addresses";
            return true;
        }

        map = PTP;
        provenance = string.Empty;
        return false;
    }

    /// <summary>The PTP layout, recorded in bus RAM recovered from the ROM.</summary>
    public static CabinetMeterMap PTP { get; } = new()
    {
        StakeAddress = 0x6011CB10,
        CreditAddress = 0x6011CB14,
        BankAddress = 0x6011CB50,
        DeviceErrorAddress = 0x60101D38,
        PercentageKeyAddress = 0x6011CAFC,
        AimPercentAddress = 0x60101380,
    };

    /// <summary>
    /// Double Decker's credit-area layout, from the RAM of the running ladder cabinet.
    /// </summary>
    public static CabinetMeterMap DoubleDeckerStation { get; } = new()
    {
        StakeAddress = 0x60127C70,
        CreditAddress = 0x60127C74,
        BankAddress = 0x60127CB0,
    };
}
