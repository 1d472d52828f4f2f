/*
 * The background half of LogManager: the writer thread drains the queue until Shutdown completes
 * it, appending each entry to its channel's daily file, "<channel>-yyyyMMdd.log", in the folder
 * the current settings select.
 */
using System.Globalization;
using System.Text;

namespace Dalvidex.WinUI;

internal static partial class LogManager
{
    /// <summary>
    /// Runs on the writer thread for the life of the process. The folder is resolved again for
    /// every entry, so a changed log folder takes effect with the next line. A line that cannot be
    /// written is dropped and counted, never rethrown: logging must not stop the machine.
    /// </summary>
    private static void WriterLoop()
    {
        foreach (LogEntry entry in Queue.GetConsumingEnumerable())
        {
            try
            {
                string directory;
                lock (ConfigurationLock)
                    directory = ResolveDirectory(_settings, createDirectory: true);
                Directory.CreateDirectory(directory);
                string file = Path.Combine(directory,
                    ChannelName(entry.Channel) + "-" + entry.Timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                File.AppendAllText(file,
                    entry.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + entry.Message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                Interlocked.Increment(ref _droppedEntries);
            }
        }
    }
}
