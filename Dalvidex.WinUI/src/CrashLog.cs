/*
 * Appends a record of every unhandled or otherwise fatal failure to crash.log in the log folder
 * under the data directory: when, where it was caught, whether the process is going down, the
 * message, the full exception with its stack and any extra detail. It is called from the
 * unhandled-exception handlers, so it never throws; a record that cannot be written is lost.
 */
using System.Globalization;
using System.Text;

namespace Dalvidex.WinUI;

/// <summary>
/// The crash log: one appended record per failure, newest last.
/// </summary>
internal static class CrashLog
{
    private static readonly object WriteLock = new();

    /// <summary>The crash log file; its folder is created when the path is read.</summary>
    public static string LogPath => Path.Combine(DalvidexStorage.LogsDirectory, "crash.log");

    /// <summary>
    /// Appends one record. <paramref name="detail"/> is written only when it adds something the
    /// exception does not already show, such as a non-exception object thrown across the AppDomain.
    /// </summary>
    public static void AppendUnhandled(string source, Exception? exception, string? message = null,
        bool isTerminating = false, object? detail = null)
    {
        try
        {
            var record = new StringBuilder();
            record.Append("==== ")
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
                .Append("  ").Append(source)
                .Append("  pid ").Append(Environment.ProcessId.ToString(CultureInfo.InvariantCulture))
                .Append(isTerminating ? "  terminating" : "  continuing")
                .AppendLine();
            if (!string.IsNullOrWhiteSpace(message))
                record.AppendLine(message);
            if (exception is not null)
                record.AppendLine(exception.ToString());
            if (detail is not null && !ReferenceEquals(detail, exception))
                record.Append("Detail: ").AppendLine(detail.ToString());

            lock (WriteLock)
                File.AppendAllText(LogPath, record.ToString(), Encoding.UTF8);
        }
        catch
        {
            // The process may already be failing; a crash log that cannot be written must not
            // raise a second failure from inside the handler.
        }
    }
}
