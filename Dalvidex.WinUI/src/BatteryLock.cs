/*
 * An exclusive lock over a battery (or a scratch directory's session), held as an open lock file
 * beside it that no other handle may share. The file is opened, never read or written, and the
 * lock goes with the handle: Dispose closes it, and so does the death of the process that held it.
 * The battery itself stays free for the cabinet's own reads and writes.
 */
namespace Dalvidex.WinUI;

/// <summary>
/// The lock a <see cref="CabinetClaim"/> holds over a battery for as long as its cabinet runs.
/// </summary>
internal sealed class BatteryLock : IDisposable
{
    /// <summary>Appended to the locked path to name the lock file.</summary>
    private const string LockSuffix = ".lock";

    private FileStream? _handle;

    private BatteryLock(FileStream handle) => _handle = handle;

    /// <summary>
    /// Takes the lock over <paramref name="path"/>, or returns null when another handle, in this
    /// process or another, already holds it.
    /// </summary>
    public static BatteryLock? TryAcquire(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string lockPath = Path.GetFullPath(path) + LockSuffix;
        try
        {
            // The folder of a scope that has never saved may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            return new BatteryLock(new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A sharing violation: the lock is held (or the file cannot be had at all).
            return null;
        }
    }

    /// <summary>Releases the lock. The lock file is left for the next holder.</summary>
    public void Dispose()
    {
        _handle?.Dispose();
        _handle = null;
    }
}
