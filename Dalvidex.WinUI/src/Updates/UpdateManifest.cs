/*
 * The update feed's description of the latest release, read from the feed's JSON manifest: its
 * version, its release notes, and the files it points at, each with the SHA-256 digest that the
 * download must match. Relative file addresses are resolved against the manifest's own address.
 */
using System.Text.Json.Serialization;

namespace Dalvidex.WinUI.Updates;

/// <summary>
/// One release as the feed publishes it, for example
/// <c>{"version":"1.4.0","notes":"...","package":{"url":"Dalvidex-1.4.0.zip","sha256":"...","size":123},
/// "hotfixes":{"url":"hotfixes.json","sha256":"..."}}</c>.
/// </summary>
internal sealed class UpdateManifest
{
    /// <summary>The release's version, compared with the installed one by UpdatePolicy.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>The release notes; may be empty.</summary>
    public string Notes { get; init; } = string.Empty;

    /// <summary>The new build, staged for the launcher; null for a release of corrections only.</summary>
    public Asset? Package { get; init; }

    /// <summary>The published content hot-fix table (bare JSON or zipped); null when none is published.</summary>
    public Asset? Hotfixes { get; init; }

    /// <summary>Where the manifest was read from; the base for relative asset addresses.</summary>
    [JsonIgnore]
    public Uri? Address { get; set; }

    /// <summary>One file the manifest points at, with its SHA-256 as hex and its size in bytes when known.</summary>
    internal sealed record Asset(string Url, string Sha256, long Size = 0);
}
