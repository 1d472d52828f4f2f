/*
 * Both public checks trim the query once and share the address test, so Matches is MatchesAddress
 * widened to the slug and the display name.
 */
using System;

namespace Dalvidex.Editing;

/// <summary>
/// A lamp list's live filter: one case-insensitive substring match across a lamp's slug,
/// display name and <c>row N, column M</c> / <c>rNcM</c>-style address — so a lamp can be found by
/// what it is called or by where it sits.
/// </summary>
public static class LampSearchFilter
{
    /// <summary>Whether a lamp matches <paramref name="query"/>; an empty/blank query matches everything.</summary>
    public static bool Matches(string? query, string slug, string? displayName, int row, int column)
    {
        var text = Normalise(query);
        return text.Length == 0
            || Contains(slug, text)
            || Contains(displayName, text)
            || AddressMatches(text, row, column);
    }

    /// <summary>Whether <paramref name="query"/> alone (empty matches everything) finds a lamp at this address.</summary>
    public static bool MatchesAddress(string? query, int row, int column)
    {
        var text = Normalise(query);
        return text.Length == 0 || AddressMatches(text, row, column);
    }

    /// <summary>
    /// Example: row 2, column 11 yields "row 2, column 11" and "r2c11", so the queries "r2c1" and
    /// "column 1" both match it because they are substrings.
    /// </summary>
    private static bool AddressMatches(string text, int row, int column) =>
        Contains($"row {row}, column {column}", text) || Contains($"r{row}c{column}", text);

    /// <summary>
    /// Only outer whitespace is trimmed and inner spaces are kept, so "r2 c11" matches neither
    /// address form.
    /// </summary>
    private static string Normalise(string? query) => query?.Trim() ?? string.Empty;

    private static bool Contains(string? haystack, string needle) =>
        haystack is not null && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
