/*
 * Issues element ids: twelve lower-case hex digits, random for a new element, and the start of
 * the key's SHA-256 for an element generated from a fixed key, so the same key always gives the
 * same id. Ids of different keys can still meet, which is why callers that need unique ids try
 * further keys.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalvidex.Editing;

/// <summary>Element ids, unique within a layout and stable under every edit.</summary>
public static class ElementId
{
    /// <summary>A fresh random id.</summary>
    public static string New() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));

    /// <summary>The id an element generated from <paramref name="key"/> always gets.</summary>
    public static string FromKey(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 6);
    }
}
