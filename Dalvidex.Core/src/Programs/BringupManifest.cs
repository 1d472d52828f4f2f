/*
 * Lists the game dumps still to be brought up. A manifest holds a list of targets. Each target is
 * keyed by its SHA-256 and carries a title, its role in a linked machine, a video flag, its source
 * path and the paths of byte-identical copies.
 */
namespace Dalvidex.Core.Programs;

/// <summary>
/// The set of game dumps still to be brought up.
/// </summary>
public sealed record BringupManifest
{
    /// <summary>
    /// Defaults to an empty array, so a manifest built without setting Targets enumerates as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<BringupTarget> Targets { get; init; } = Array.Empty<BringupTarget>();
}

/// <summary>One dump in the set, keyed by its hash.</summary>
public sealed record BringupTarget
{
    /// <summary>
    /// The dump's SHA-256.
    /// </summary>
    public required string Sha256 { get; init; }

    /// <summary>The full machine and game name.</summary>
    public required string Title { get; init; }

    /// <summary>
    /// Where the image sits in a linked machine: 'master', 'station' or
    /// 'single'.
    /// </summary>
    public required string Role { get; init; }

    /// <summary>
    /// Whether this game pages video.
    /// </summary>
    public bool Video { get; init; }

    /// <summary>Where the dump came from, for the report.</summary>
    public required string Source { get; init; }

    /// <summary>Byte-identical copies of the dump, by path.</summary>
    public IReadOnlyList<string> Copies { get; init; } = Array.Empty<string>();
}
