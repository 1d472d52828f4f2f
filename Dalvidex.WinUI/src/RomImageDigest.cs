/*
 * Returns the SHA-256 that S19Image computes for a ROM file, stored by full path and last write
 * time so an unchanged file is loaded only once.
 */
using System.Collections.Concurrent;
using System.IO;
using Dalvidex.Core.Memory;

namespace Dalvidex.WinUI;

/// <summary>
/// The S19 image's SHA-256, cached per path + write time so one ROM load
/// hashes once.
/// </summary>
internal static class RomImageDigest
{
    private static readonly ConcurrentDictionary<(string Path, long WriteTicks), string> Cache = new();

    /// <summary>
    /// The cached image hash, or <see cref="string.Empty"/> when it can't be
    /// hashed (no path, or the file is gone or unreadable).
    /// </summary>
    public static string ForFile(string? romPath)
    {
        if (string.IsNullOrWhiteSpace(romPath) || !File.Exists(romPath))
        {
            return string.Empty;
        }

        try
        {
            var fullPath = Path.GetFullPath(romPath);
            // Rewriting the file changes its write time and so the key, which forces a new hash.
            // If the load throws, nothing is cached and the next call tries again.
            var key = (fullPath, File.GetLastWriteTimeUtc(romPath).Ticks);
            return Cache.GetOrAdd(key, static entry => S19Image.Load(entry.Path).Sha256);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException or NotSupportedException)
        {
            return string.Empty;
        }
    }
}
