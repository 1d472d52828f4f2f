/*
 * Pairs each linked machine's master image with a station image from the same machine folder. Pair
 * groups targets case-insensitively by MachineStem of their Source and walks the groups in key
 * order. In each group it takes the first image CanDriveALink accepts and the first IsStation
 * accepts, skipping groups that lack either. FriendlyMachine turns the group key into the display
 * name.
 */
using System.Text.RegularExpressions;

namespace Dalvidex.Core.Programs;

/// <summary>
/// One master machine and the station image paired to share its video.
/// </summary>
/// <param name="Machine">The machine folder both of them live in, without the board range.</param>
/// <param name="Master">The image that drives the link.</param>
/// <param name="Station">The image it drives.</param>
public sealed record LinkPair(string Machine, BringupTarget Master, BringupTarget Station);

/// <summary>
/// Which master image belongs with which station image.
/// </summary>
public static class LinkPairing
{
    /// <summary>
    /// Lazily captures everything before the first separator, a backslash or '!', whose segment
    /// starts with master, slave or std. That segment must end at another separator or at the end
    /// of the string. For example, "Games\Foo\master 1-2\a.bin" captures "Games\Foo".
    /// </summary>
    private static readonly Regex BoardFolder = new(
        "(?i)^(.*?)[\\\\!](master|slave|std)[^\\\\!]*([\\\\!]|$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The machine folder a dump's source lives in, for pairing.
    /// </summary>
    public static string MachineStem(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Sources use the Windows separator, so the fold is applied before
        // anything path-shaped is matched.
        string normalized = source.Replace('/', '\\');

        // When no board segment is found, the code falls through to the bare-folder case below.
        Match match = BoardFolder.Match(normalized);
        if (match.Success)
        {
            return match.Groups[1].Value;
        }

        // A bare machine folder (no board suffix): the file's container is
        // the machine.
        string head = normalized.Split('!')[0];
        // Takes only the text before the first '!'. If GetDirectoryName returns null, the whole
        // normalized source becomes the stem.
        return Path.GetDirectoryName(head) ?? normalized;
    }

    /// <summary>
    /// Could this image have driven a link, given a station elsewhere?
    /// </summary>
    public static bool CanDriveALink(BringupTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // && binds tighter than ||, so this accepts any 'master' role, and a 'single' role only
        // when its Source contains "master".
        return target.Role.Equals("master", StringComparison.OrdinalIgnoreCase)
            || target.Role.Equals("single", StringComparison.OrdinalIgnoreCase)
            && target.Source.Contains("master", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Is this image able to hold the video of someone else's link?</summary>
    public static bool IsStation(BringupTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        return target.Role.Equals("station", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every machine in the set that has one image able to drive a link and
    /// one able to be its video, keyed by machine.
    /// </summary>
    public static IReadOnlyList<LinkPair> Pair(IEnumerable<BringupTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);

        var pairs = new List<LinkPair>();
        foreach (var group in targets
                     .GroupBy(t => MachineStem(t.Source), StringComparer.OrdinalIgnoreCase)
                     .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                     )
        {
            // GroupBy keeps input order, so the earliest qualifying target in the input wins.
            BringupTarget? master = group.FirstOrDefault(CanDriveALink);
            var stations = group.Where(IsStation).ToList();
            if (master is null || stations.Count == 0)
            {
                continue;
            }

            // Only the first station is paired; any further stations in the same machine are
            // ignored.
            BringupTarget station = stations[0];

            pairs.Add(new LinkPair(FriendlyMachine(group.Key), master, station));
        }


        return pairs;
    }

    /// <summary>
    /// The last folder name of a machine stem, or the whole stem when it
    /// has none.
    /// </summary>
    private static string FriendlyMachine(string stem)
    {
        // Trailing separators are trimmed first, so a stem ending in one still yields its last
        // folder name.
        string name = Path.GetFileName(stem.TrimEnd('\\', '/', '!'));
        return name.Length > 0 ? name : stem;
    }
}
