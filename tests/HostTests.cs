/*
 * Tests the plug-in's licence gate and its load messages. Most tests use host runs in child
 * processes, each with a fresh app folder and the licence server on a closed port. One test calls
 * the gate in this process with no active document. Another seeds grace.json past the grace period
 * and checks that commands are refused and nothing is counted.
 */
using Xunit;

/// <summary>The plug-in as the host example loads it, one child process a test.</summary>
[Collection("Desktop")]
public class HostTests
{
    [Fact]
    public void GateRefusesWhenNoDocumentIsOpen()
    {
        var active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // The active document is cleared only for this test, and restored in finally so that later
        // tests in the collection see it again.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = null;
        try
        {
            Assert.False(ixriZo.PluginExtension.BeginCommand("CALCVALUE", out var ed));
            Assert.Null(ed);
        }
        finally
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = active;
        }
    }

    [Fact]
    public void LoadShowsTheGraceStatusWhenNoLicenceServerAnswers()
    {
        var output = new HostRun().Run();

        Assert.Contains("ixriZo loaded successfully.", output);
        Assert.Contains("[telvaRel] No server connection — offline mode (10 days remaining of grace period).", output);
        Assert.Contains("ixriZo terminated successfully.", output);
    }

    [Fact]
    public void GateAllowsAndTracksACommandWhileLicensed()
    {
        var host = new HostRun();
        // CALCVALUE on handle 12, with the row ended by an empty line. The result 10.00 is twice
        // that entity's length.
        var output = host.Run("CHECKLICENSE", "LICENSEINFO", "CALCVALUE", "12", "[object:length] * 2", "");

        Assert.Contains("ixriZo: the plugin is licensed.", output);
        Assert.Contains("Licensed now: True\nRunning on grace: True\nStatus: [telvaRel] No server connection", output);
        Assert.Contains("Result: 10.00", output);
        // Counts are kept per command in DailyCommandLog.json, and CHECKLICENSE is not among the
        // commands counted.
        var counts = File.ReadAllText(Path.Combine(host.AppFolder, "DailyCommandLog.json"));
        Assert.Contains("\"CALCVALUE\": 1", counts);
        Assert.Contains("\"LICENSEINFO\": 1", counts);
        Assert.DoesNotContain("CHECKLICENSE", counts);
    }

    [Fact]
    public void GateRefusesCommandsOnceTheGracePeriodHasExpired()
    {
        var host = new HostRun();
        // A last successful check eleven days back is one day past the ten-day grace period.
        File.WriteAllText(Path.Combine(host.AppFolder, "grace.json"),
            $"{{\"LastSuccessfulCheck\":\"{DateTime.UtcNow.AddDays(-11):o}\",\"LastCheckDate\":\"2000-01-01\"}}");

        var output = host.Run("CALCVALUE", "CHECKLICENSE");

        Assert.Contains("ixriZo License Error!", output);
        Assert.Contains("ixriZo: LICENSE VALIDATION FAILED", output);
        Assert.Contains("ixriZo: CALCVALUE is disabled - the plugin license could not be validated.\nRun CHECKLICENSE for details.", output);
        // The missing "Select object:" prompt shows that the command stopped at the gate before
        // asking for input.
        Assert.DoesNotContain("Select object:", output);
        Assert.Contains("ixriZo: the plugin is not licensed.\n[telvaRel] No server connection and the 10-day offline grace period has expired.", output);
        // A refused load prints no termination line, and since no command passed the gate, no
        // counts file is written.
        Assert.DoesNotContain("ixriZo terminated successfully.", output);
        Assert.False(File.Exists(Path.Combine(host.AppFolder, "DailyCommandLog.json")));
    }
}
