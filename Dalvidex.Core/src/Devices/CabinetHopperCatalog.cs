/*
 * Maps a program image hash to the payout hopper identity the program drives. Listed images get
 * their named hopper. Every other image, including a null hash, gets MoneyControlsSch2. The
 * identities are created once as static properties and shared.
 */
using System.Collections.Generic;

namespace Dalvidex.Core.Devices;

/// <summary>Payout hoppers a program drives, identified by program image.</summary>
public static class CabinetHopperCatalog
{
    public static CabinetHopperIdentity MoneyControlsSch2 { get; } = new("Money Controls", "SCH2");
    public static CabinetHopperIdentity MoneyControlsSch3 { get; } = new("Money Controls", "SCH3");
    public static CabinetHopperIdentity AzkoyenUPlus { get; } = new("Azkoyen", "UPLUSen");

    /// <summary>
    /// Keys are compared case-insensitively. Several images map to SCH3 and one maps to Azkoyen, so
    /// the default SCH2 is never stored here.
    /// </summary>
    private static readonly Dictionary<string, CabinetHopperIdentity> ByImage =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["B576922CF90C2B700FD476C2609AE979F557FF6C226CED289EA53276037088C1"] = MoneyControlsSch3,
            ["F434782394A0461ABDBC05F2895BB1E2C10306AB85B48540478528D5D3C2C074"] = MoneyControlsSch3,
            ["98FC1438632C27D7D2D761B8944CB66858A2C001B8688614F95DFF9260B26E20"] = MoneyControlsSch3,
            ["7D09921C39453B27C84E4EFEFDDD083D03D70751AB6B15A31BFCFCEC10582E6F"] = MoneyControlsSch3,
            ["3E0C33B5412FCEE8D8DC571E30B95222F1BC9A43844F9100E12CD075478B6691"] = AzkoyenUPlus,
        };

    /// <summary>
    /// Unlike the coin acceptor catalog, the fallback here is a named hopper identity rather than a
    /// separate Default property.
    /// </summary>
    public static CabinetHopperIdentity ForImage(string? imageSha256) =>
        imageSha256 is not null && ByImage.TryGetValue(imageSha256, out var identity) ? identity : MoneyControlsSch2;
}

public readonly record struct CabinetHopperIdentity(string Manufacturer, string BuildCode);
