/*
 * Works out where the build keeps its durable files, all under the one data directory that
 * DalvidexDataDirectory.Resolve supplies. The settings path is only combined and never created. Each
 * of the four subdirectory properties creates its folder on every read before returning it, so
 * callers can write straight away. DataFilePath passes the request to its two-argument overload,
 * and a case-insensitive set records which data file names have already been looked at for
 * migration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalvidex.Core.State;

namespace Dalvidex.WinUI;

/// <summary>
/// Storage for the paths the build writes its durable data to: the data directory, the settings file,
/// and the update, log, thumbnail-cache and scratch directories under it.
/// </summary>
internal static partial class DalvidexStorage
{
    /// <summary>The data directory, which need not exist before something checks it or writes under it.</summary>
    public static string DataDirectory => DalvidexDataDirectory.Resolve();

    /// <summary>The settings file.</summary>
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>Where a downloaded installer is staged, created on first use.</summary>
    public static string UpdatesDirectory
    {
        get
        {
            string path = Path.Combine(DataDirectory, "updates");
            // CreateDirectory does nothing when the folder already exists, so a repeated read is
            // harmless; it throws if the folder cannot be created.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Where the build writes its own log, created on first use.</summary>
    public static string LogsDirectory
    {
        get
        {
            string path = Path.Combine(DataDirectory, "logs");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Where the thumbnail cache is kept, created on first use.</summary>
    public static string ThumbnailCacheDirectory
    {
        get
        {
            string path = Path.Combine(DataDirectory, "thumbcache");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>The scratch directory, created on first use.</summary>
    public static string ScratchDirectory
    {
        get
        {
            string path = Path.Combine(DataDirectory, "scratch");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>The full path of one of the data files.</summary>
    public static string DataFilePath(string fileName) => DataFilePath(fileName, out _);

    /// <summary>
    /// Which data files have already been considered for migration, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> MigrationConsidered = new(StringComparer.OrdinalIgnoreCase);
}
