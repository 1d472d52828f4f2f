/*
 * Keeps a record of why a layout bundle, ROM image or asset failed to load: load-failures.log in
 * the log folder gets one line per failure with the stage, the path and the exception. The user
 * sees a short message; this file keeps the full reason. Writing it never throws.
 */
using System.Globalization;
using System.Text;

namespace Dalvidex.WinUI;

/// <summary>
/// The load-failure log, appended to by every path that turns a failed open into a message.
/// </summary>
internal static class LoadFailureLog
{
    private static readonly object WriteLock = new();

    /// <summary>The load-failure log file; its folder is created when the path is read.</summary>
    public static string LogPath => Path.Combine(DalvidexStorage.LogsDirectory, "load-failures.log");

    /// <summary>
    /// Appends the stage that failed (for example "startup" or "autosave-recovery"), the file it
    /// was reading and the exception with its type and stack.
    /// </summary>
    public static void Record(string stage, string path, Exception exception)
    {
        try
        {
            string record = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)
                + "  " + stage + "  " + path + Environment.NewLine
                + exception + Environment.NewLine;
            lock (WriteLock)
                File.AppendAllText(LogPath, record, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // The open already failed and says so; losing the detail must not add a second error.
        }
    }
}
