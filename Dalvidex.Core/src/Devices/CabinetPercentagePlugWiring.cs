namespace Dalvidex.Core.Devices;

/// <summary>
/// Device numbers for the percentage-key plugs, by program image.
/// </summary>
/// <remarks>
/// Most programs use the standard devices. These programs use devices 36-39 instead:
///
/// - WGR3PlayerBASE;
/// - the Bill Of Good standalone guide;
/// - the Little Lucky standalone guide;
/// - the Gem Run Dynamic single-cabinet guide.
/// </remarks>
public static class CabinetPercentagePlugWiring
{
    /// <summary>Devices 36 through 39.</summary>
    public static readonly int[] DilBank1Switches5To8 = [36, 37, 38, 39];

    private static readonly Dictionary<string, int[]> ByImage = new(StringComparer.OrdinalIgnoreCase)
    {
        [CabinetPrograms.WGR3PlayerBase] = DilBank1Switches5To8,
        [CabinetPrograms.BOGSingle] = DilBank1Switches5To8,
        [CabinetPrograms.LLSingle] = DilBank1Switches5To8,
        [CabinetPrograms.GRDynamicSingle] = DilBank1Switches5To8
    };

    /// <summary>
    /// The plugs for an image's machine, or the standard wiring for everything else.
    /// </summary>
    public static IReadOnlyList<int> ForImage(string imageSha256) =>
        imageSha256 is not null && ByImage.TryGetValue(imageSha256, out int[] devices)
            ? devices
            : CabinetPlugs.StandardPercentageDevices;

    /// <summary>
    /// Whether a set of plugs reads active high: it is not empty and every device lies in 32-47.
    /// </summary>
    public static bool ReadsActiveHigh(IReadOnlyList<int> devices) =>
        devices.Count > 0 && devices.All(device => device >= 32 && device <= 47);
}
