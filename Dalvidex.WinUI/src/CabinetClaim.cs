/*
 * Decides which battery and machine-state files a running cabinet uses, and holds a lock over them
 * for as long as it runs. Take turns the battery path into a full-path key and works under a
 * process-wide table. It either returns the claim already held for that key or calls Acquire.
 * Acquire first tries the lock on the battery itself; failing that, it builds a claim over copies
 * in a fresh scratch directory, guarded by a session lock of its own. Dispose removes the claim
 * from the table, releases whichever lock it holds and deletes any scratch directory, while
 * SweepStaleScratch clears directories left by copies whose session lock is no longer held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalvidex.Core.Soak;
using Dalvidex.Core.Storage;
using Dalvidex.Core.State;

namespace Dalvidex.WinUI;

/// <summary>
/// The lock a running cabinet holds over its battery, plus the decision to hold it at all.
///
/// The lock is taken on the battery file. A cabinet that cannot get the lock still boots, on copies
/// of its battery and machine state in scratch space. Refusing to start would be worse, because the
/// lock is usually held by the previous cabinet, which may still be shutting down. The protection
/// is the same as any other lock — it goes with the process.
/// </summary>
internal sealed class CabinetClaim : IDisposable
{
    /// <summary>
    /// Acquire and TrySweepOne must both use this name for a directory's session lock, or a live
    /// copy would look stale and be swept.
    /// </summary>
    private const string ScratchSessionLockStem = "session";
    /// <summary>
    /// How many fresh scratch directories are tried before falling back to one whose session lock
    /// is not held.
    /// </summary>
    private const int ScratchLockAttempts = 3;
    private static readonly TimeSpan ScratchSweepGrace = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Claims keyed by full battery path and compared without case, so C:\Data\battery-x.nvram and
    /// c:\data\BATTERY-X.nvram share one entry; every read and write of it happens under lock
    /// (Held).
    /// </summary>
    private static readonly Dictionary<string, CabinetClaim> Held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The Held key this claim was stored under, which Dispose uses to remove only its own entry.
    /// </summary>
    private readonly string _key;
    /// <summary>
    /// Either the lock on the shared battery or the scratch session lock; it is null only for the
    /// fallback copy made after every session lock attempt failed.
    /// </summary>
    private readonly BatteryLock? _lock;
    /// <summary>
    /// Null when the claim holds the shared battery; otherwise the folder of the copies, which also
    /// drives IsScratch and BatteryPathFor.
    /// </summary>
    private readonly string? _scratchDirectory;

    /// <summary>
    /// Makes Dispose do its work once; any later call returns at once.
    /// </summary>
    private bool _released;

    private CabinetClaim(
        string key, BatteryLock? batteryLock, string batteryPath, string machineStatePath, string? scratchDirectory)
    {
        _key = key;
        _lock = batteryLock;

        _scratchDirectory = scratchDirectory;
        BatteryPath = batteryPath;
        MachineStatePath = machineStatePath;
    }

    /// <summary>
    /// Whether this booted on a copy — the shared save was already held, so the battery was taken
    /// to scratch space and this machine keeps a battery of its own for the session. The copy is
    /// deleted when the cabinet closes, so nothing here survives the session.
    /// </summary>
    public bool IsScratch => _scratchDirectory is not null;

    /// <summary>The battery file this cabinet actually runs against.</summary>
    public string BatteryPath { get; }

    /// <summary>The machine state file this cabinet actually runs against.</summary>
    public string MachineStatePath { get; }

    /// <summary>
    /// The path a battery named by the caller is to be used at: unchanged for a cabinet that holds
    /// the lock, otherwise a copy in this claim's scratch directory. The copy and its sidecar are
    /// seeded from the original only when they are not there yet, so a copy already in use is never
    /// overwritten.
    /// </summary>
    public string BatteryPathFor(string batteryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        // A claim on the shared battery hands back any path unchanged, so callers need not know
        // which kind of claim they hold.
        if (_scratchDirectory is null)
        {
            return batteryPath;
        }

        // Only the file name is kept, so a station battery such as battery-x-b2.nvram lands in the
        // same scratch folder as the copy of the main battery.
        var path = Path.Combine(_scratchDirectory, Path.GetFileName(batteryPath));
        // Seeding runs on every call but copies only the first time, so later calls return the
        // path without touching a file the cabinet is already writing.
        TrySeed(batteryPath, path);
        TrySeed(CabinetLifetimeStatsStore.SidecarPath(batteryPath), CabinetLifetimeStatsStore.SidecarPath(path));
        return path;
    }

    /// <summary>
    /// Claims the battery and machine state for the scope named by <paramref name="batteryPath"/>,
    /// or copies them to scratch space when that scope is already running.
    ///
    /// Re-entrant within a process for the same scope.
    /// </summary>
    public static CabinetClaim Take(string batteryPath, string machineStatePath)
        => Take(batteryPath, machineStatePath, DalvidexStorage.ScratchDirectory);

    /// <summary>
    /// Claims the lock on <paramref name="batteryPath"/>. Copies land under
    /// <paramref name="scratchRoot"/> in a directory of their own.
    /// </summary>
    public static CabinetClaim Take(string batteryPath, string machineStatePath, string scratchRoot)
        => Take(batteryPath, machineStatePath, scratchRoot, BatteryLock.TryAcquire);

    /// <summary>
    /// The same claim, with the lock attempt supplied by the caller, so a test can decide which
    /// locks are held without a second process.
    /// </summary>
    internal static CabinetClaim Take(
        string batteryPath, string machineStatePath, string scratchRoot, Func<string, BatteryLock?> tryAcquire)
    {
        // All four arguments are checked before the table is touched, so a bad argument never
        // leaves an entry behind.
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineStatePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(scratchRoot);
        ArgumentNullException.ThrowIfNull(tryAcquire);

        // A relative path is resolved against the current directory here, so it and its absolute
        // form reach the same claim.
        var key = Path.GetFullPath(batteryPath);
        lock (Held)
        {
            // A second Take for the same battery returns the same instance rather than a new lock;
            // this is what makes the call re-entrant.
            if (Held.TryGetValue(key, out var existing))
            {
                return existing;
            }

            // Acquire runs inside the lock, so two threads asking for the same key cannot both
            // create a claim.
            var claim = Acquire(key, batteryPath, machineStatePath, scratchRoot, tryAcquire);
            Held[key] = claim;
            return claim;
        }
    }

    /// <summary>
    /// Deletes the scratch directories of copies that no longer run.
    ///
    /// A directory is taken only when its own session lock can be taken, which is the test for
    /// "this copy is still running": the lock goes with the process that holds it, so a copy that
    /// crashed is stale while a running one is live. Deleting a running copy's directory would break
    /// that cabinet the next time it reads its machine state.
    ///
    /// Returns how many directories were removed; best effort, a directory that cannot be cleared
    /// never stops a cabinet from booting.
    /// </summary>
    public static int SweepStaleScratch(string scratchRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scratchRoot);

        var removed = 0;
        try
        {
            // A missing root means no copy was ever made, so there is nothing to sweep.
            if (!Directory.Exists(scratchRoot))
            {
                return 0;
            }

            // Every child directory is considered whichever process made it; only its age and its
            // lock decide.
            foreach (var directory in Directory.EnumerateDirectories(scratchRoot))
            {
                // An IOException or UnauthorizedAccessException raised while checking a directory
                // ends the walk, and the count removed so far is still returned.
                if (TrySweepOne(directory))
                {
                    removed++;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return removed;
    }

    /// <summary>
    /// Releases the lock and deletes the scratch copies.
    /// </summary>
    public void Dispose()
    {
        if (_released)
        {
            return;
        }

        // Set before anything is released, so a throw further down still leaves the claim marked
        // released.
        _released = true;

        lock (Held)
        {
            // The instance check stops a claim from removing an entry that some other claim stored
            // under the same key.
            if (Held.TryGetValue(_key, out var held) && ReferenceEquals(held, this))
            {
                Held.Remove(_key);
            }
        }

        // The lock is released before the directory is deleted, because the session lock is taken
        // on a path inside that directory.
        _lock?.Dispose();

        if (_scratchDirectory is not null)
        {
            TryDeleteDirectory(_scratchDirectory);
        }
    }

    /// <summary>
    /// Locks the cabinet's battery. When it is already held — including by another claim in this
    /// same process — this cabinet runs on copies in scratch space rather than refusing to start.
    /// </summary>
    private static CabinetClaim Acquire(
        string key, string batteryPath, string machineStatePath, string scratchRoot,
        Func<string, BatteryLock?> tryAcquire)
    {
        // The shared battery file is itself the lock target, so a cabinet that gets it runs on the
        // real saves and makes no copies.
        var shared = tryAcquire(batteryPath);
        if (shared is not null)
        {
            return new CabinetClaim(key, shared, batteryPath, machineStatePath, scratchDirectory: null);
        }

        // Each attempt gets a fresh directory, and only a copy whose session lock was taken is
        // handed to the cabinet, so a copy is never shared with one that is still running.
        for (var attempt = 0; attempt < ScratchLockAttempts; attempt++)
        {
            // Named from the process id and a new GUID, for example 4120-<32 hex digits>, so every
            // attempt gets a directory no other copy has used.
            var directory = NewScratchDirectory(scratchRoot);
            var sessionLock = tryAcquire(Path.Combine(directory, ScratchSessionLockStem));
            if (sessionLock is not null)
            {
                return CreateScratchClaim(key, batteryPath, machineStatePath, directory, sessionLock);
            }

            // A directory whose lock could not be taken holds no copies yet, so it is removed
            // before the next attempt.
            TryDeleteDirectory(directory);
        }

        // Running on an unprotected copy beats refusing to boot.
        var fallback = NewScratchDirectory(scratchRoot);
        // The fallback directory has no session lock held, and the log line records its path and
        // the process id.
        CrashLog.AppendUnhandled(
            "CabinetClaim", null,
            $"Could not take a scratch session lock after {ScratchLockAttempts} " +
            $"fresh folders; pid {Environment.ProcessId} is using the unprotected folder " +
            $"'{fallback}'.", false);
        // With sessionLock null, _lock stays null, so Dispose releases nothing for this claim and
        // only deletes the directory.
        return CreateScratchClaim(key, batteryPath, machineStatePath, fallback, sessionLock: null);
    }

    private static string NewScratchDirectory(string scratchRoot)
    {
        var directory = Path.Combine(scratchRoot, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static CabinetClaim CreateScratchClaim(
        string key, string batteryPath, string machineStatePath, string directory, BatteryLock? sessionLock)
    {
        // The copies keep the original file names; a missing source leaves no copy, and the
        // cabinet then boots without that save.
        var scratchBattery = Path.Combine(directory, Path.GetFileName(batteryPath));
        var scratchState = Path.Combine(directory, Path.GetFileName(machineStatePath));
        TryCopy(batteryPath, scratchBattery);
        TryCopy(machineStatePath, scratchState);

        // The lifetime stats sidecar travels with the battery copy.
        TryCopy(CabinetLifetimeStatsStore.SidecarPath(batteryPath), CabinetLifetimeStatsStore.SidecarPath(scratchBattery));

        return new CabinetClaim(key, sessionLock, scratchBattery, scratchState, directory);
    }

    private static bool TrySweepOne(string directory)
    {
        // Every copy looks stale until its creator gets far enough to take the lock, so a directory
        // younger than the grace period is left alone.
        if (Directory.GetCreationTimeUtc(directory) > DateTime.UtcNow - ScratchSweepGrace)
        {
            return false;
        }

        // A lock that cannot be taken means a copy still in use.
        var heldByCopy = BatteryLock.TryAcquire(Path.Combine(directory, ScratchSessionLockStem));
        if (heldByCopy is null)
        {
            return false;
        }

        // The test lock is given back before the delete, since its path lies inside the directory
        // about to be removed.
        heldByCopy.Dispose();
        return TryDeleteDirectory(directory);
    }

    private static void TryCopy(string source, string target)
    {
        try
        {
            if (File.Exists(source))
            {
                // Overwriting is allowed because the target directory was created just before, so
                // any file in it came from this same claim.
                File.Copy(source, target, overwrite: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A copy that did not land only means the cabinet boots cold.
        }
    }

    /// <summary>
    /// Copies a file into place without disturbing one that is already there.
    /// </summary>
    private static void TrySeed(string source, string target)
    {
        try
        {
            if (File.Exists(source) && !File.Exists(target))
            {
                // With no overwrite flag, a target that appears between the check and the copy
                // makes File.Copy throw IOException; that is caught, and the existing copy is left
                // as it is.
                File.Copy(source, target);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Whether the directory was there and was deleted.
    /// </summary>
    private static bool TryDeleteDirectory(string directory)
    {
        try
        {
            // A missing directory counts as not deleted, so SweepStaleScratch counts only the
            // directories it actually removed.
            if (!Directory.Exists(directory))
            {
                return false;
            }

            Directory.Delete(directory, recursive: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
