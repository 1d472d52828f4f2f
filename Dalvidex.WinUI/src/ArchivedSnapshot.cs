/*
 * One snapshot kept in a machine's snapshot folder: a save state of the whole machine or a copy of
 * its battery-backed memory. The kind is read from the file's extension and the time it was taken
 * from the file itself. NewPath names a new file by the local time to the millisecond; Scan lists a
 * folder's snapshots newest first and ignores every other file.
 */
namespace Dalvidex.WinUI;

/// <summary>A save state or battery snapshot on disk.</summary>
public sealed record ArchivedSnapshot(string Path, bool IsBattery, DateTime SavedAt, long Length)
{
    private const string StateExtension = ".state";
    private const string BatteryExtension = ".nvram";

    /// <summary>The machine's snapshot folder: one per battery, so every machine keeps its own.</summary>
    public static string FolderFor(string batteryPath) =>
        System.IO.Path.Combine(DalvidexStorage.DataDirectory, "snapshots", System.IO.Path.GetFileNameWithoutExtension(batteryPath));

    /// <summary>"state-20240131-142205-000.state" or "battery-20240131-142205-000.nvram" in <paramref name="folder"/>.</summary>
    public static string NewPath(string folder, bool battery, DateTime now) =>
        System.IO.Path.Combine(folder, (battery ? "battery-" : "state-") + now.ToString("yyyyMMdd-HHmmss-fff")
            + (battery ? BatteryExtension : StateExtension));

    /// <summary>The snapshots in <paramref name="folder"/>, newest first; none when it does not exist.</summary>
    public static ArchivedSnapshot[] Scan(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }
        return new DirectoryInfo(folder).EnumerateFiles()
            .Where(file => file.Extension.Equals(StateExtension, StringComparison.OrdinalIgnoreCase)
                || file.Extension.Equals(BatteryExtension, StringComparison.OrdinalIgnoreCase))
            .Select(file => new ArchivedSnapshot(file.FullName,
                file.Extension.Equals(BatteryExtension, StringComparison.OrdinalIgnoreCase),
                file.LastWriteTime, file.Length))
            .OrderByDescending(snapshot => snapshot.SavedAt)
            .ToArray();
    }

    /// <summary>"Save state   31 Jan 2024 14:22:05   (1,234 KB)", as the list shows it.</summary>
    public override string ToString() =>
        $"{(IsBattery ? "Battery" : "Save state")}   {SavedAt:dd MMM yyyy HH:mm:ss}   ({(Length + 1023) / 1024:N0} KB)";
}
