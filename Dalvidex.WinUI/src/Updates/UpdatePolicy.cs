/*
 * Decides when an automatic update check is due and whether a release is offered. A check is due
 * when checks are enabled and an hour has passed since the last one (or there was none); the
 * hourly timer in MainWindow therefore checks on every tick. Only a public edition is offered a
 * release, and only one whose version is newer than the installed one.
 */
namespace Dalvidex.WinUI.Updates;

internal static class UpdatePolicy
{
    /// <summary>The least time between two automatic checks.</summary>
    public static readonly TimeSpan AutoCheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// A last check stamped later than now (the clock was put back) does not hold checks off until
    /// the clock catches up.
    /// </summary>
    public static bool ShouldAutoCheck(bool enabled, DateTimeOffset now, DateTimeOffset? last) =>
        enabled && (last is not { } previous || previous > now || now - previous >= AutoCheckInterval);

    /// <summary>
    /// Versions compare by their numbers, with missing parts read as 0, so 1.2 and 1.2.0.0 are the
    /// same release; a version that does not parse is never offered.
    /// </summary>
    public static bool ShouldOfferUpdate(bool isPublic, string installed, string offered) =>
        isPublic
        && TryParse(installed, out Version current)
        && TryParse(offered, out Version available)
        && available > current;

    private static bool TryParse(string? text, out Version version)
    {
        if (!System.Version.TryParse(text?.Trim(), out Version? parsed))
        {
            version = new Version();
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
