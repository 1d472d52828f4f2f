/*
 * Returns the per-user data directory: DALVIDEX_DATA_DIR made absolute when it is set and not blank,
 * otherwise a DALVIDEX folder under local application data. It is created on every call if missing.
 */
namespace Dalvidex.Core.State;

/// <summary>
/// Where DALVIDEX keeps its per-user data.
/// </summary>
public static class DalvidexDataDirectory
{
    public const string EnvironmentVariable = "DALVIDEX_DATA_DIR";

    public static string Resolve()
    {
        string? overrideValue = Environment.GetEnvironmentVariable(EnvironmentVariable);
        string directory = string.IsNullOrWhiteSpace(overrideValue)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DALVIDEX")
            : Path.GetFullPath(overrideValue);
        Directory.CreateDirectory(directory);
        return directory;
    }
}
