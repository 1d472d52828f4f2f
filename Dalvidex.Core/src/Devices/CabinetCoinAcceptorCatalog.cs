/*
 * Maps a program image hash to the coin acceptor identity the cabinet reports. Images listed in
 * the table get their named identity, and any other image falls back to a single default.
 */
using System.Collections.Generic;

namespace Dalvidex.Core.Devices;

/// <summary>Coin acceptors the game tells apart only by their build identifier.</summary>
public static class CabinetCoinAcceptorCatalog
{
    public static CabinetCoinAcceptorIdentity Default { get; } = new("MEI", "CF952X");

    public static CabinetCoinAcceptorIdentity NationalRejectorsG13 { get; } = new("NRI", "G13");

    /// <summary>
    /// Matching ignores case, so upper- and lower-case hex spellings of a hash find the same entry;
    /// several images share one identity.
    /// </summary>
    private static readonly Dictionary<string, CabinetCoinAcceptorIdentity> ByImage =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["7727636EBB5595EB1EA04C8F5DEBAD3E1109B22A2672D7AB1D940DE33E04603D"] = NationalRejectorsG13,
            ["2A5C9E9AF0051A6CC8B0C616D154D8555A8A994A36FF1861F1FDB86F4CB51F5D"] = NationalRejectorsG13,
            ["B576922CF90C2B700FD476C2609AE979F557FF6C226CED289EA53276037088C1"] = NationalRejectorsG13,
            ["3E0C33B5412FCEE8D8DC571E30B95222F1BC9A43844F9100E12CD075478B6691"] = NationalRejectorsG13,
        };

    /// <summary>
    /// A null hash and an unlisted hash both return Default rather than throwing.
    /// </summary>
    public static CabinetCoinAcceptorIdentity ForImage(string? imageSha256) =>
        imageSha256 is not null && ByImage.TryGetValue(imageSha256, out var identity) ? identity : Default;
}

public readonly record struct CabinetCoinAcceptorIdentity(string Manufacturer, string ProductCode);
