using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Soak;

/// <summary>The cabinet's nudge counter in bus RAM, by product.</summary>
///
/// <remarks>
/// Each layout below was recorded from a live change observed at the address. Other
/// images keep an empty map: a moved nudge-count address must not be guessed, because
/// writing to the wrong one corrupts the game's memory.
/// </remarks>
public sealed record CabinetOfferRamMap
{
    /// <summary>
    /// The map for the images this class recognises, or <see langword="null"/> when
    /// it does not recognise one.
    /// </summary>
    /// <remarks>
    /// The built-in `PTP` image and the traced Double Decker variant.
    /// A ported image gets its cells from its own record.
    /// </remarks>
    internal static CabinetOfferRamMap? BuiltInForImage(string imageSha256)
    {
        if (Devices.CabinetPrograms.Is(imageSha256, Devices.CabinetPrograms.DoubleDeckerStation))
            return DoubleDeckerStation;

        return Devices.CabinetPrograms.Is(imageSha256, Devices.CabinetPrograms.PTP) ? PTP : null;
    }

    /// <summary>The map a running system should use for the image it was built from.</summary>
    /// <remarks>
    /// Overloads rather than a default argument: the default expresses where a running
    /// system stands, and so does not belong inside the contract that serves them all.
    /// </remarks>
    public static CabinetOfferRamMap? ForImage(string imageSha256)
        => ForImage(imageSha256, ProgramRecordStore.Default);

    /// <summary>The map for an image, from the records a host handed this store.</summary>
    /// <remarks>
    /// The image's own record when it carries an offer map, then the built-in PTP and
    /// Double Decker nudge-count addresses, then none.
    ///
    /// <para>
    /// Reads only what it is handed. This is the seam tests take. Dalvidex.Core reads no
    /// storage; the host points this at a path.
    /// </para>
    /// </remarks>
    public static CabinetOfferRamMap? ForImage(string imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        return store.TryGet(imageSha256, out var record) && record?.Offers is { } offers
            ? ProgramRecordCatalogAdapter.Offers(offers)
            : BuiltInForImage(imageSha256);
    }

    /// <summary>The nudge-count RAM word.</summary>
    public required uint NudgeCountAddress { get; init; }

    /// <summary>
    /// The nudge-count address recorded from the PTP ROM's own RAM layout,
    /// after a nudge was observed to change the word at the address.
    /// </summary>
    private static readonly CabinetOfferRamMap PTP = new()
    {
        NudgeCountAddress = 0x6010C734,
    };

    /// <summary>
    /// The nudge-count address recorded from the Double Decker ROM's own RAM layout,
    /// after a nudge was observed to change the word there.
    /// </summary>
    private static readonly CabinetOfferRamMap DoubleDeckerStation = new()
    {
        NudgeCountAddress = 0x6010C78C,
    };
}
