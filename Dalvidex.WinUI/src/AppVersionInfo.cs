/*
 * Reports the installed edition and version from a marker file next to the executable. The file is
 * read once, on first use, and the assembly version is used instead when the file is missing,
 * unreadable or has fewer than two words.
 */
using System.Reflection;

namespace Dalvidex.WinUI;

/// <summary>The installed release's identity: health check, service
/// menu and in-app updater must all agree on one answer.</summary>
internal static class AppVersionInfo {
    const string MarkerName = "install.marker";
    const string PublicEdition = "public";

    /// <summary>
    /// Lazy is thread-safe by default, so the file is read once even when several threads ask, and
    /// later edits to it are not seen.
    /// </summary>
    static readonly Lazy<(string? Edition, string? Version)> Marker =
        new(ReadMarker);

    static (string?, string?) ReadMarker() {
        try {
            var path = Path.Combine(AppContext.BaseDirectory, MarkerName);
            if (!File.Exists(path)) return (null, null);
            var parts = File.ReadAllText(path).Trim()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries);
            // The first word is the edition and the second the version; further words are ignored,
            // and a single word gives nulls for both.
            return parts.Length >= 2 ? (parts[0], parts[1]) : (null, null);
        } catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException) {
            // An unreadable or malformed marker means an honestly unknown
            // installed version, not a startup crash.
            return (null, null);
        }
    }

    static string AssemblyVersion() =>
        typeof(AppVersionInfo).Assembly.GetName().Version?.ToString()
        ?? "0.0.0.0";

    public static string? Edition => Marker.Value.Edition;
    /// <summary>
    /// A null edition compares unequal, so an install without a marker is never treated as public.
    /// </summary>
    public static bool IsPublicRelease => string.Equals(
        Edition, PublicEdition, StringComparison.OrdinalIgnoreCase);
    public static string InstalledVersion =>
        Marker.Value.Version ?? AssemblyVersion();

    /// <summary>
    /// Both values must be present; otherwise the line shows the assembly version and is labelled a
    /// development build.
    /// </summary>
    public static string DisplayLine =>
        Marker.Value is { Edition: { } e, Version: { } v }
            ? $"DALVIDEX {v} ({e})"
            : $"DALVIDEX {AssemblyVersion()} (development build)";
}
