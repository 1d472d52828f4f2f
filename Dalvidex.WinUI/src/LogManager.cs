/*
 * Collects per-channel diagnostic messages from any thread into a bounded queue that one
 * background writer thread drains, so callers only ever do a non-blocking add. Initialise installs
 * the settings, resolves the log folder and starts the writer once. Write checks the channel's
 * switch and enqueues a flattened line, and Shutdown closes the queue and waits briefly for the
 * writer. The settings object is shared state guarded by ConfigurationLock. Each Initialise call
 * also prunes old files, touching only names that match the daily per-channel pattern.
 */
using System.Collections.Concurrent;

namespace Dalvidex.WinUI;

/// <summary>
/// One queued message; Timestamp is local time taken when Write is called, not when the line
/// reaches disk.
/// </summary>
internal readonly record struct LogEntry(
    LogChannel Channel,
    DateTime Timestamp,
    string Message);

/// <summary>
/// Each bool switches one LogChannel on, and all default to off, so nothing is logged until a
/// setting enables it. A null or blank Directory selects the default log folder, and RetentionDays
/// of zero or less turns pruning off.
/// </summary>
public sealed class LoggingSettings
{
    public bool Autoplay { get; set; }
    public bool Game { get; set; }
    public bool Sound { get; set; }
    public bool CcTalk { get; set; }
    public bool Reels { get; set; }
    public bool Errors { get; set; }
    public string? Directory { get; set; }
    public int RetentionDays { get; set; } = 7;
}

internal static partial class LogManager
{
    /// <summary>
    /// Upper bound on pending entries; once 4096 are waiting, Write drops new ones and counts them
    /// in _droppedEntries rather than blocking the caller.
    /// </summary>
    internal const int QueueCapacity = 4096;

    private static readonly object ConfigurationLock = new();
    private static readonly BlockingCollection<LogEntry> Queue = new(
        new ConcurrentQueue<LogEntry>(),
        QueueCapacity);
    /// <summary>
    /// A background thread cannot keep the process alive on exit. A Thread can be started only
    /// once, which is why _started and _stopped guard the Start call.
    /// </summary>
    private static readonly System.Threading.Thread Writer = new(WriterLoop)
    {
        IsBackground = true,
        Name = "DALVIDEX channel log writer"
    };
    private static LoggingSettings _settings = new();
    private static bool _started;
    private static bool _stopped;
    private static long _droppedEntries;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit count from tearing when it is read on another thread.
    /// </summary>
    internal static long DroppedEntryCount => Interlocked.Read(ref _droppedEntries);

    public static string LogDirectory
    {
        get
        {
            lock (ConfigurationLock)
                return ResolveDirectory(_settings, createDirectory: true);
        }
    }

    /// <summary>
    /// Each call replaces the settings, but the writer thread starts only on the first call and
    /// never after Shutdown. Pruning runs outside the lock, against the settings passed in.
    /// </summary>
    public static void Initialise(LoggingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (ConfigurationLock)
        {
            _settings = settings;
            ResolveDirectory(_settings, createDirectory: true);
            if (!_started && !_stopped)
            {
                _started = true;
                Writer.Start();
            }
        }
        PruneOldLogs(settings);
    }

    public static bool IsEnabled(LogChannel channel)
    {
        lock (ConfigurationLock)
        {
            // Any channel value without a case reports disabled.
            return channel switch
            {
                LogChannel.Autoplay => _settings.Autoplay,
                LogChannel.Game => _settings.Game,
                LogChannel.Sound => _settings.Sound,
                LogChannel.CcTalk => _settings.CcTalk,
                LogChannel.Reels => _settings.Reels,
                LogChannel.Errors => _settings.Errors,
                _ => false
            };
        }
    }

    public static void Write(LogChannel channel, string message)
    {
        // _stopped is read without the lock, so a Write racing Shutdown can still reach TryAdd;
        // the catch below absorbs that case.
        if (string.IsNullOrWhiteSpace(message) || !IsEnabled(channel) || _stopped)
            return;

        try
        {
            // Carriage returns and line feeds become spaces so each entry stays on one line of the
            // log.
            if (!Queue.TryAdd(new LogEntry(channel, DateTime.Now, SingleLine(message))))
                Interlocked.Increment(ref _droppedEntries);
        }
        catch (InvalidOperationException)
        {
            // Shutdown raced with a producer. Dropping diagnostic entries is
            // safer than letting a queue housekeeping failure stop the machine.
        }
    }

    /// <summary>
    /// Marks logging stopped, closes the queue to further adds and waits up to three seconds for
    /// the writer. Repeated calls return at once.
    /// </summary>
    public static void Shutdown()
    {
        if (_stopped)
            return;
        _stopped = true;
        try { Queue.CompleteAdding(); }
        catch (InvalidOperationException) { }

        try
        {
            // Joining is skipped when called on the writer thread itself, where Join would wait on
            // its own exit.
            if (_started && Writer.IsAlive && !ReferenceEquals(
                    System.Threading.Thread.CurrentThread, Writer))
            {
                // Bounded: never wedge application exit on a hung volume.
                Writer.Join(TimeSpan.FromSeconds(3));
            }
        }
        catch (System.Threading.ThreadStateException) { }
    }

    /// <summary>
    /// Deletes owned daily logs whose last write is older than RetentionDays before utcNow, and
    /// returns how many were removed; passing utcNow fixes the clock. For example, RetentionDays 7
    /// at noon UTC gives a cutoff of noon seven days earlier.
    /// </summary>
    internal static int PruneOldLogs(LoggingSettings settings, DateTime? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.RetentionDays <= 0) return 0;

        var cutoff = (utcNow ?? DateTime.UtcNow).AddDays(-settings.RetentionDays);
        int removed = 0;
        try
        {
            string directory = ResolveDirectory(settings, createDirectory: true);
            foreach (string path in Directory.EnumerateFiles(directory, "*.log"))
            {
                string file = Path.GetFileName(path);
                if (!IsOwnedDailyLog(file)) continue;
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff)
                    {
                        File.Delete(path);
                        removed++;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // One stubborn old file must not prevent pruning others.
                }
            }
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException
                or ArgumentException)
        {
            // Opening an unexpectedly named or inaccessible directory is
            // equivalent to having nothing safely prunable there.
        }
        return removed;
    }

    /// <summary>
    /// Returns the full path of settings.Directory when one is set and usable, creating it when
    /// createDirectory is true. Otherwise it returns DalvidexStorage.LogsDirectory, and if that throws,
    /// a DALVIDEX\logs folder under the temp path, which is not created here.
    /// </summary>
    private static string ResolveDirectory(LoggingSettings settings, bool createDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settings.Directory))
        {
            try
            {
                string selected = Path.GetFullPath(settings.Directory);
                if (createDirectory) Directory.CreateDirectory(selected);
                return selected;
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException
                    or System.Security.SecurityException)
            {
                // Fall back to the application's default log location.
            }
        }

        try
        {
            return DalvidexStorage.LogsDirectory;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or System.Security.SecurityException)
        {
            return Path.Combine(Path.GetTempPath(), "DALVIDEX", "logs");
        }
    }

    /// <summary>
    /// A name qualifies only as a channel name, a hyphen, exactly eight ASCII digits and .log,
    /// matched case-insensitively: "sound-" gives 6 + 8 + 4 = 18 characters. The digits are not
    /// checked as a real date.
    /// </summary>
    private static bool IsOwnedDailyLog(string fileName)
    {
        // Accept any able-to-write directory but delete only names which could
        // have been created by DALVIDEX's exact daily-rollover producer.
        if (!fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            return false;
        foreach (LogChannel channel in Enum.GetValues<LogChannel>())
        {
            string prefix = ChannelName(channel) + "-";
            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            int expected = prefix.Length + "yyyyMMdd".Length + ".log".Length;
            return fileName.Length == expected
                && IsAsciiDigits(fileName.AsSpan(prefix.Length, "yyyyMMdd".Length));
        }
        return false;
    }

    private static bool IsAsciiDigits(ReadOnlySpan<char> value)
    {
        foreach (char c in value)
        {
            if (c is < '0' or > '9') return false;
        }
        return true;
    }

    /// <summary>
    /// Lower-case file-name prefix per channel; IsOwnedDailyLog uses these same names to decide
    /// which files it may delete.
    /// </summary>
    private static string ChannelName(LogChannel channel) => channel switch
    {
        LogChannel.Autoplay => "autoplay",
        LogChannel.Game => "game",
        LogChannel.Sound => "sound",
        LogChannel.CcTalk => "cctalk",
        LogChannel.Reels => "reels",
        LogChannel.Errors => "errors",
        _ => "unknown"
    };

    private static string SingleLine(string message) =>
        message.Replace('\r', ' ').Replace('\n', ' ');
}
