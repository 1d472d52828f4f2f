/*
 * Writes a CSV row for each finished game into a file that is fixed, by folder and local date,
 * when the instance is built. The file opens lazily on the first EmitGame. A header is written
 * only when the file did not exist before. AutoFlush makes every row reach the file before the
 * call returns. Open and write failures of the I/O and access kinds are swallowed. A failed open
 * leaves the writer null, so the next game retries the open. Dispose flushes and closes the writer
 * and tolerates being called again.
 */
using System;
using System.IO;
using System.Text;


namespace Dalvidex.WinUI;

/// <summary>
/// The play-stats log: appends a one line summary per completed game to a CSV file in Documents/DALVIDEX/Logs
/// named for the day the log was opened. Each row stamps the host UTC time beside the machine name, game
/// number, emulated uptime in milliseconds, the money and coin counters, the reel positions and whether
/// the game won.
///
/// <para>
/// <b>Failure must not take the operator's screen down with it</b>: a locked documents folder, a full
/// disk, a file someone has open without sharing or a path too long to write are swallowed, and the row
/// is lost; a later completion tries to open the file again.
/// </para>
/// </summary>
public sealed class PlayStatsLog : IDisposable
{
    /// <summary>
    /// These column names must stay in the same order as the values joined in EmitGame, or rows
    /// will sit under the wrong headings.
    /// </summary>
    private const string HeaderRow =
        "ts_utc,machine,game_no,emulated_ms,stake_pence,win_pence,cash_in_pence,credit_pence,bank_pence," +
        "coins_accepted,coins_refused,coins_dispensed,reel_positions,outcome";

    /// <param name="machineName">The name stamped on every row.</param>
    public PlayStatsLog(string machineName)
        : this(machineName, DocumentsLogsFolder, DateTime.Now)
    {
    }

    /// <summary />
    internal PlayStatsLog(string machineName, string logsFolder, DateTime date)
    {
        // A null, empty or whitespace-only name or folder throws here, before any path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineName);
        ArgumentException.ThrowIfNullOrWhiteSpace(logsFolder);
        _machineName = machineName;
        // The name is fixed once, using the yyyyMMdd year, month and day digits, so an instance
        // left running past midnight keeps writing to its opening day's file.
        _path = Path.Combine(logsFolder, $"playstats-{date:yyyyMMdd}.csv");
    }

    private readonly string _machineName;
    private readonly string _path;
    /// <summary>
    /// Null until the first successful open, and reset to null when an open fails.
    /// </summary>
    private StreamWriter? _writer;

    /// <summary>The per day CSV the rows go to, named for the date this instance was opened on.</summary>
    public string FilePath => _path;

    /// <summary>The DALVIDEX\Logs folder under the user's documents folder.</summary>
    internal static string DocumentsLogsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DALVIDEX", "Logs");

    /// <summary>
    /// Append one completed game's row, opening the file on the first and flushing every line so every
    /// completed game is already durable by the next one's arrival. A header goes in when the file is
    /// new. Never throws on an I/O refusal: the row is dropped, and if the file could not be opened the
    /// next completion tries to open it again.
    /// </summary>
    public void EmitGame(in ActivityLog.GameRow row)
    {
        try
        {
            EnsureOpen();
            if (_writer is null)
            {
                return;
            }
            // The host time is written in the round-trip "O" format. Only the machine name and
            // reel positions can contain separators, so only they pass through Csv. A row counts
            // as WIN exactly when WinPence is above zero, so zero or a negative value is LOSE.
            _writer.WriteLine(string.Join(",",
                DateTime.UtcNow.ToString("O"), Csv(_machineName), row.GameNo, row.EmulatedMs,
                row.StakePence, row.WinPence, row.CashInPence, row.CreditPence, row.BankPence,
                row.CoinsAccepted, row.CoinsRefused, row.CoinsDispensed, Csv(row.ReelPositions),
                row.WinPence > 0 ? "WIN" : "LOSE"));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void EnsureOpen()
    {
        if (_writer is not null)
        {
            return;
        }
        try
        {
            // _path was built with Path.Combine over a folder, so it always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Checked before the writer is created, because opening in append mode creates the
            // file and would hide that it was new.
            bool isNew = !File.Exists(_path);
            // Append+share: any row already in the file stays, and another process reading it is allowed.
            _writer = new StreamWriter(_path, append: true, new UTF8Encoding(false))
            {
                AutoFlush = true,
            };
            if (isNew)
            {
                _writer.WriteLine(HeaderRow);
            }
        }
        catch (IOException)
        {
            // Leaving the writer null is what makes the next EmitGame try to open the file again.
            StreamWriter? failed = _writer;
            _writer = null;
            try
            {
                failed?.Dispose();
            }
            catch (IOException)
            {
            }
        }
        catch (UnauthorizedAccessException)
        {
            _writer = null;
        }
    }

    /// <summary>
    /// Wraps a value in quotes only when it holds a comma, quote or line break, and doubles any
    /// quotes inside. For example, a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string value)
        => value.IndexOfAny([',', '"', '\n', '\r']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    /// <summary>Close the day's file. Safe to call more than once and when nothing was ever written.</summary>
    public void Dispose()
    {
        try
        {
            // The writer is not set back to null, so a second Dispose reaches an already disposed
            // writer; the ObjectDisposedException from that is swallowed.
            _writer?.Flush();
            _writer?.Dispose();
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
