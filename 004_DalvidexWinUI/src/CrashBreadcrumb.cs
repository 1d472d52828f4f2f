/*
 * A small breadcrumb file in the log folder that says whether the last session ended cleanly.
 * Start reads what the previous session left: a file still marked running means that session
 * crashed or hung, and its last layout and last UI heartbeat go into the crash log. It then marks
 * this session running. SetLoadedLayout records the machine being run, UiBeat refreshes the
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

    /// <summary>The breadcrumb file; its folder is created when the path is read.</summary>
    public static string FilePath => Path.Combine(DalvidexStorage.LogsDirectory, "session.breadcrumb");

    public static void Start()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    Dictionary<string, string> previous = File.ReadAllLines(FilePath)
                        .Select(line => line.Split('=', 2))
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
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // An unreadable breadcrumb only loses the report about the previous session.
            }

            _started = _lastBeat = DateTimeOffset.Now;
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
            Write("clean");
    }

    private static void Write(string state)
    {
        try
        {
            _lastWrite = DateTimeOffset.Now;
            File.WriteAllLines(FilePath,
            [
                "state=" + state,
                "pid=" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                "started=" + _started.ToString("o", CultureInfo.InvariantCulture),
                "beat=" + _lastBeat.ToString("o", CultureInfo.InvariantCulture),
                // A line break in a name would split the key=value line.
                "layout=" + _layout.Replace('\r', ' ').Replace('\n', ' '),
            ]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // The breadcrumb is diagnostic only.
        }
    }
}
