/*
 * Reports how many content hotfixes were applied, with an optional fingerprint.
 */
namespace Dalvidex.Core.Content;

public readonly record struct ContentHotfixResult(int Applied, string? Fingerprint)
{
    public static ContentHotfixResult None => new(0, null);

    /// <summary>
    /// True only when at least one hotfix was applied; None gives false.
    /// </summary>
    public bool Any => Applied > 0;
}
