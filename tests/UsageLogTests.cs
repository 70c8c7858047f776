/*
 * Checks LoggingHelper's daily command counts. Today's counts sit in DailyCommandLog.json, and
 * earlier days are parked as pending files named with their date. A flush posts each earlier day
 * to the command-log server as one line. HostRun sets up an application folder with a settings
 * JSON, and Serve starts a receiver whose CommandLog handler writes each arrival to a file. Run
 * loads the host, with or without a typed command.
 */
using Servers;
using telvaRel.Common;
using Xunit;

/// <summary>The daily usage log: flushed at load (only when licensed; here on offline grace) and parked by Track.</summary>
public class UsageLogTests
{
    /// <summary>
    /// Writes a count file in the shape the logger keeps, holding one command and its count. The
    /// braces are doubled to escape the interpolation.
    /// </summary>
    private static void WriteCounts(HostRun run, string file, string date, string command, int count) =>
        File.WriteAllText(Path.Combine(run.AppFolder, file), $"{{ \"Date\": \"{date}\", \"Counts\": {{ \"{command}\": {count} }} }}");

    private static string Read(HostRun run, string file) => File.ReadAllText(Path.Combine(run.AppFolder, file));

    [Fact]
    public void APreviousDaysCountsAndParkedFilesReachTheLogStandInAndAreCleared()
    {
        var arrived = Path.GetTempFileName();
        var run = new HostRun($"{{ \"License_ApiWebUrl\": \"http://127.0.0.1:9\", \"CommandLog_ApiWebUrl\": \"{HostRun.Serve(new CommandLog(arrived).Handle)}\" }}");
        WriteCounts(run, "DailyCommandLog.json", "2024-03-01", "CALCVALUE", 3);
        // A parked file for an earlier day sits beside the current file so both kinds of flush can
        // be seen.
        WriteCounts(run, "DailyCommandLog.2024-02-28.pending.json", "2024-02-28", "CHECKLICENSE", 2);

        Assert.Contains("ixriZo loaded successfully.", run.Run());

        // The parked day arrives before the current file's day, one line each.
        var lines = File.ReadAllLines(arrived);
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"date\":\"2024-02-28\",\"counts\":{\"CHECKLICENSE\":2}", lines[0]);
        Assert.Contains("\"date\":\"2024-03-01\",\"counts\":{\"CALCVALUE\":3}", lines[1]);
        // Sent pending files are deleted. The current file is kept with empty counts rather than
        // removed.
        Assert.False(File.Exists(Path.Combine(run.AppFolder, "DailyCommandLog.2024-02-28.pending.json")));
        Assert.Contains("\"Counts\": {}", Read(run, "DailyCommandLog.json"));
    }

    [Fact]
    public void ACommandTrackedWhileAPreviousDaysCountsAreSentIsKeptAndNotSentAgain()
    {
        // AutoCAD takes a typed command while the load's flush waits for the server. The logger's
        // settings and once-a-session flag are static, so it runs in an application domain of its own.
        var arrived = Path.GetTempFileName();
        var log = new CommandLog(arrived);
        Logger logger = null!;
        // The receiver records a command through the logger before handling the post, so Track
        // runs in the middle of the flush.
        var run = new HostRun($"{{ \"CommandLog_ApiWebUrl\": \"{HostRun.Serve(c => { logger.Track("CALCVALUE"); log.Handle(c); })}\" }}");
        WriteCounts(run, "DailyCommandLog.json", "2024-03-01", "CALCVALUE", 3);
        // Points the logger's configuration folder at the run's user folder before the new domain
        // is created.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", run.UserFolder);
        var domain = AppDomain.CreateDomain("usage-log", null, AppDomain.CurrentDomain.SetupInformation);
        // Logger derives from MarshalByRefObject, so calls reach the helper in the new domain
        // through a proxy, and its static state stays there.
        logger = (Logger)domain.CreateInstanceAndUnwrap(typeof(Logger).Assembly.FullName, typeof(Logger).FullName);

        logger.Flush();
        // Unloading the domain discards that static state, so later tests start without it.
        AppDomain.Unload(domain);

        // Only one line arrives, so the command tracked mid-flush is not posted with the earlier
        // day.
        Assert.Contains("\"date\":\"2024-03-01\",\"counts\":{\"CALCVALUE\":3}", Assert.Single(File.ReadAllLines(arrived)));
        Assert.False(File.Exists(Path.Combine(run.AppFolder, "DailyCommandLog.2024-03-01.pending.json")));
        // The tracked call lands in the current file as a count of 1, and no pending file is left
        // for the sent day.
        Assert.Contains("\"CALCVALUE\": 1", Read(run, "DailyCommandLog.json"));
    }

    private sealed class Logger : MarshalByRefObject
    {
        private readonly LoggingHelper _logger = new LoggingHelper();
        public void Track(string command) => _logger.Track(command);
        public void Flush() => _logger.FlushIfNewDayAsync("user", "domain").Wait();
    }

    [Fact]
    public void CountsStayWhenTheLogServerCannotBeReachedAndTrackParksAPreviousDaysCounts()
    {
        // The default settings give the flush no log server it can reach.
        var run = new HostRun();
        WriteCounts(run, "DailyCommandLog.json", "2024-03-01", "CALCVALUE", 3);
        WriteCounts(run, "DailyCommandLog.2024-02-28.pending.json", "2024-02-28", "CHECKLICENSE", 2);

        run.Run("CALCVALUE");

        // Both earlier days stay parked, the current file's old day now as a pending file of its
        // own. The current file restarts with today's date and the one tracked command.
        Assert.Contains("\"CHECKLICENSE\": 2", Read(run, "DailyCommandLog.2024-02-28.pending.json"));
        Assert.Contains("\"CALCVALUE\": 3", Read(run, "DailyCommandLog.2024-03-01.pending.json"));
        var today = Read(run, "DailyCommandLog.json");
        Assert.Contains($"\"Date\": \"{DateTime.Now:yyyy-MM-dd}\"", today);
        Assert.Contains("\"CALCVALUE\": 1", today);
    }
}
