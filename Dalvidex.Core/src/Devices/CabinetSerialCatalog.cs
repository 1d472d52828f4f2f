using Dalvidex.Core.Programs;
namespace Dalvidex.Core.Devices;

/// <summary>
/// Which serial axes an installed image wires, decided here so the live task does not hard-code
/// the architecture of one machine.
/// </summary>
/// <remarks>
/// The default is CC-Talk on both modules. The table lists the images that keep that build even
/// when they run on a link.
/// </remarks>
public static class CabinetSerialCatalog
{
    private static readonly HashSet<string> CcTalkOnBothModules = new(StringComparer.OrdinalIgnoreCase)
    {
        CabinetPrograms.ENNStation,
        CabinetPrograms.HTDStation
    };

    /// <summary>
    /// The wiring for an image's machine.
    /// </summary>
    /// <remarks>
    /// An image in the table, or one not on a link, keeps the CC-Talk-only build; every other image
    /// uses the link on UART1.
    /// </remarks>
    public static CabinetSerialWiring ForImage(string imageSha256, bool onALink)
    {
        if (imageSha256 is not null && CcTalkOnBothModules.Contains(imageSha256))
        {
            return CabinetSerialWiring.CcTalkOnly;
        }

        return onALink ? CabinetSerialWiring.LinkOnUart1 : CabinetSerialWiring.CcTalkOnly;
    }

    public static CabinetSerialWiring ForImage(string imageSha256, ProgramRole role) =>
        ForImage(imageSha256, role is ProgramRole.Master or ProgramRole.Station);

    public static CabinetSerialWiring ForImage(string imageSha256, string role) =>
        ForImage(imageSha256, string.Equals(role, "master", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(role, "station", StringComparison.OrdinalIgnoreCase));
}
