/*
 * Exercises crash and channel logging against a temporary data directory, in the serial collection
 * because the data folder comes from a process-wide variable. CrashLog appends each unhandled
 * failure in call order. CrashBreadcrumb.Start reports an earlier session whose breadcrumb still
 * says running, skips one another process holds open, and reports each dead session once.
 * LogManager writes only enabled channels, each message on one line, into a daily file per
 * channel.
 */
using Dalvidex.WinUI;

namespace Dalvidex.Tests.App;

[Collection(DataDirectoryCollection.Name)]
public sealed class StartPathLogTests
{
    [Fact]
    public void Each_failure_is_appended_with_its_source_exception_and_detail()
    {
        using var data = new TempDataDirectory();
        Exception caught;
        // Throwing for real gives the exception a stack trace, which is how the test method's name
        // gets into the log.
        try { throw new InvalidOperationException("reel bank exploded"); }
        catch (InvalidOperationException ex) { caught = ex; }

        CrashLog.AppendUnhandled("AppDomain", caught, isTerminating: true, detail: "extra detail");
        // A null exception still produces an entry, written after the first one.
        CrashLog.AppendUnhandled("TaskScheduler", null, "second failure");

        string log = File.ReadAllText(Path.Combine(data.Path, "logs", "crash.log"));
        Assert.Contains("AppDomain", log);
        Assert.Contains("terminating", log);
        Assert.Contains("System.InvalidOperationException: reel bank exploded", log);
        Assert.Contains(nameof(Each_failure_is_appended_with_its_source_exception_and_detail), log);
        Assert.Contains("Detail: extra detail", log);
        Assert.True(log.IndexOf("TaskScheduler", StringComparison.Ordinal) > log.IndexOf("AppDomain", StringComparison.Ordinal));
        Assert.Contains("second failure", log);
    }

    [Fact]
    public void A_session_that_never_marked_a_clean_exit_is_reported_at_the_next_start()
    {
        using var data = new TempDataDirectory();
        string crashLog = Path.Combine(data.Path, "logs", "crash.log");

        CrashBreadcrumb.Start();
        CrashBreadcrumb.SetLoadedLayout("Club Deluxe");
        // No MarkCleanExit: the next start finds the session still running.
        CrashBreadcrumb.Start();
        Assert.Contains("layout 'Club Deluxe'", File.ReadAllText(crashLog));

        CrashBreadcrumb.MarkCleanExit();
        string before = File.ReadAllText(crashLog);
        // After a clean exit, a further start and clean exit add nothing to the crash log.
        CrashBreadcrumb.Start();
        CrashBreadcrumb.MarkCleanExit();
        Assert.Equal(before, File.ReadAllText(crashLog));
    }

    [Fact]
    public void A_copy_that_still_runs_is_never_reported_and_one_that_died_is_reported_once()
    {
        using var data = new TempDataDirectory();
        string logs = Path.Combine(data.Path, "logs");
        Directory.CreateDirectory(logs);
        string crashLog = Path.Combine(logs, "crash.log");
        // session-1 stands for a copy that died while running; session-2 is opened below with
        // write access held, like a live copy.
        File.WriteAllLines(Path.Combine(logs, "session-1.breadcrumb"), ["state=running", "layout=Died"]);
        string live = Path.Combine(logs, "session-2.breadcrumb");
        File.WriteAllLines(live, ["state=running", "layout=Alive"]);

        // The other copy holds its file open while it runs, as this one does.
        using (new FileStream(live, FileMode.Open, FileAccess.Write, FileShare.Read))
        {
            CrashBreadcrumb.Start();
            // The second Start must not report the dead session again.
            CrashBreadcrumb.Start();
            CrashBreadcrumb.MarkCleanExit();
        }
        string log = File.ReadAllText(crashLog);
        // Splitting on the phrase and skipping the first piece counts its occurrences, which must
        // be exactly one.
        Assert.Single(log.Split("layout 'Died'").Skip(1));
        Assert.DoesNotContain("Alive", log);
    }

    [Fact]
    public void Channel_lines_reach_the_channels_daily_file_on_one_line()
    {
        using var data = new TempDataDirectory();
        string folder = Path.Combine(data.Path, "channel-logs");
        try
        {
            LogManager.Initialise(new LoggingSettings { Sound = true, Directory = folder });
            // The embedded newline comes out as a space, keeping the message on one line.
            LogManager.Write(LogChannel.Sound, "reel\nstop");
            // Game is not switched on in these settings, so no game file may appear.
            LogManager.Write(LogChannel.Game, "not switched on");

            string file = Path.Combine(folder, $"sound-{DateTime.Now:yyyyMMdd}.log");
            // The write lands later, so this polls up to 100 times at 50 ms, about five seconds.
            for (int wait = 0; wait < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains("reel stop")); wait++)
                Thread.Sleep(50);

            Assert.Contains("reel stop", File.ReadAllText(file));
            Assert.False(File.Exists(Path.Combine(folder, $"game-{DateTime.Now:yyyyMMdd}.log")));
        }
        finally
        {
            // Putting back default settings stops later tests from logging into this folder.
            LogManager.Initialise(new LoggingSettings());
        }
    }
}
