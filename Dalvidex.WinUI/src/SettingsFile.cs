/*
 * Names the settings file that CabinetSettings.Save writes to when a caller saves outside the main
 * window's own SaveSettings path.
 */
namespace Dalvidex.WinUI;

/// <summary>
/// The settings file locations.
/// </summary>
internal static class SettingsFile
{
    /// <summary>settings.json in the data directory, the file LoadSettings reads at start-up.</summary>
    public static string Default => DalvidexStorage.SettingsPath;
}
