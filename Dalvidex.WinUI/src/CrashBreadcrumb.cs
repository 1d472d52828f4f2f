/*
 * A small breadcrumb file in the log folder that says whether a session ended cleanly. Each
 * running copy of the app keeps its own file open, so another copy cannot take it while it runs.
 * Start reads the files that ended copies left: one still marked running means that session
 * crashed or hung, and its last layout and last UI heartbeat go into the crash log once, as the
 * file is removed. It then marks this session running. SetLoadedLayout records the machine being run, UiBeat refreshes the
 * heartbeat at most every few seconds from the refresh timer, and MarkCleanExit marks the file
 * clean when the main window closes. Failing to write the file never stops the app.
 */
using System.Globalization;

namespace Dalvidex.WinUI;

/// <summary>
/// Tells a crash or hang from a clean exit at the next launch.
/// </summary>
internal static class CrashBreadcrumb
{
    /// <summary>How often the heartbeat reaches the file; the refresh timer beats far more often.</summary>
    private static readonly TimeSpan BeatInterval = TimeSpan.FromSeconds(5);

    private static readonly object Gate = new();
    private static DateTimeOffset _started;
    private static DateTimeOffset _lastBeat;
    private static DateTimeOffset _lastWrite;
    private static string _layout = string.Empty;
    private static FileStream? _file;

    /// <summary>This copy's breadcrumb file; its folder is created when the path is read.</summary>
    public static string FilePath => Path.Combine(DalvidexStorage.LogsDirectory, $"session-{Environment.ProcessId}.breadcrumb");

    public static void Start()
    {
        lock (Gate)
        {
            _file?.Dispose();
            _file = null;
            foreach (string path in Directory.GetFiles(DalvidexStorage.LogsDirectory, "session*.breadcrumb"))
            {
                try
                {
                    // A copy that still runs holds its file open, so only an ended copy's file opens here.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
                    using var reader = new StreamReader(stream);
                    Dictionary<string, string> previous = reader.ReadToEnd().Split('\n')
                        .Select(line => line.TrimEnd('\r').Split('=', 2))
                        .Where(parts => parts.Length == 2)
                        .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.Ordinal);
                    if (previous.GetValueOrDefault("state") == "running")
                    {
                        CrashLog.AppendUnhandled("CrashBreadcrumb", null,
                            $"The previous session (pid {previous.GetValueOrDefault("pid")}, started "
                            + $"{previous.GetValueOrDefault("started")}, layout '{previous.GetValueOrDefault("layout")}') "
                            + $"ended without a clean exit; its UI last beat at {previous.GetValueOrDefault("beat")}.",
                            isTerminating: false);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // A copy still running, or an unreadable breadcrumb, is not reported.
                }
            }

            _started = _lastBeat = DateTimeOffset.Now;
            try
            {
                _file = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Without its file this session leaves no breadcrumb.
            }
            Write("running");
        }
    }

    public static void SetLoadedLayout(string name)
    {
        lock (Gate)
        {
            _layout = name;
            Write("running");
        }
    }

    public static void UiBeat()
    {
        lock (Gate)
        {
            _lastBeat = DateTimeOffset.Now;
            if (_lastBeat - _lastWrite >= BeatInterval)
                Write("running");
        }
    }

    public static void MarkCleanExit()
    {
        lock (Gate)
        {
            Write("clean");
            _file?.Dispose();
            _file = null;
        }
    }

    private static void Write(string state)
    {
        if (_file is null)
            return;
        try
        {
            _lastWrite = DateTimeOffset.Now;
            string[] lines =
            [
                "state=" + state,
                "pid=" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                "started=" + _started.ToString("o", CultureInfo.InvariantCulture),
                "beat=" + _lastBeat.ToString("o", CultureInfo.InvariantCulture),
                // A line break in a name would split the key=value line.
                "layout=" + _layout.Replace('\r', ' ').Replace('\n', ' '),
            ];
            _file.SetLength(0);
            using var writer = new StreamWriter(_file, leaveOpen: true);
            foreach (string line in lines)
                writer.WriteLine(line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // The breadcrumb is diagnostic only.
        }
    }
}
