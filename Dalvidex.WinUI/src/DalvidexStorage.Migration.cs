/*
 * The migration-aware half of DalvidexStorage.DataFilePath. Builds that kept their data files
 * beside the program wrote them into the program folder; the first time a data file is asked for
 * in a session and it is missing from the data directory, a copy found beside the program is
 * brought over. The copy is never overwritten over an existing file, and the original stays put.
 */
using System;
using System.IO;

namespace Dalvidex.WinUI;

internal static partial class DalvidexStorage
{
    /// <summary>
    /// The full path of a data file under DataDirectory. <paramref name="migrated"/> is true when
    /// this call copied the file in from the program folder.
    /// </summary>
    public static string DataFilePath(string fileName, out bool migrated)
    {
        migrated = false;
        string path = Path.Combine(DataDirectory, fileName);
        bool firstLook;
        lock (MigrationConsidered)
            firstLook = MigrationConsidered.Add(fileName);
        if (!firstLook || File.Exists(path))
            return path;

        string legacy = Path.Combine(AppContext.BaseDirectory, fileName);
        try
        {
            if (File.Exists(legacy))
            {
                File.Copy(legacy, path);
                migrated = true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A copy that cannot be made leaves the data directory empty, as for a first run.
        }
        return path;
    }
}
