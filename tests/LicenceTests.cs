using Servers;
using Xunit;

/// <summary>The licence check at load, against the licence stand-in or no server at all.</summary>
public class LicenceTests
{
    private static readonly string LicenceServer = HostRun.Serve(Licence.Handle);

    private static readonly string Settings =
        $"{{ \"License_ApiWebUrl\": \"{LicenceServer}\", \"CommandLog_ApiWebUrl\": \"http://127.0.0.1:9\" }}";

    private static void WriteGrace(HostRun run, DateTime lastSuccessfulCheck, string lastCheckDate) =>
        File.WriteAllText(Path.Combine(run.AppFolder, "grace.json"),
            $"{{ \"LastSuccessfulCheck\": \"{lastSuccessfulCheck:o}\", \"LastCheckDate\": \"{lastCheckDate}\" }}");

    [Fact]
    public void TheStandInsRefusalShowsTheBannerAndItsMessageAndRefusesCommands()
    {
        var output = new HostRun(Settings).Run("CHECKLICENSE", "CALCVALUE");

        Assert.Contains("ixriZo License Error!", output);
        Assert.Contains("\nixriZo: LICENSE VALIDATION FAILED\nAll plugin features disabled.", output);
        Assert.Contains("\nixriZo: the plugin is not licensed.\n" + Licence.Message, output);
        Assert.Contains("\nixriZo: CALCVALUE is disabled - the plugin license could not be validated.", output);
        Assert.DoesNotContain("ixriZo loaded successfully.", output);
    }

    [Fact]
    public void AnExpiredGraceFileIsRefusedAndACheckRecordedTodayIsAllowedWithoutTheServer()
    {
        var expired = new HostRun();
        WriteGrace(expired, DateTime.UtcNow.AddDays(-11), "2000-01-01");
        var output = expired.Run("CHECKLICENSE");
        Assert.Contains("\nixriZo: LICENSE VALIDATION FAILED", output);
        Assert.Contains("\nixriZo: the plugin is not licensed.\n[telvaRel] No server connection and the 10-day offline grace period has expired.", output);

        // The refusing stand-in is not asked again on a day whose check is recorded.
        var checkedToday = new HostRun(Settings);
        WriteGrace(checkedToday, DateTime.UtcNow.AddDays(-11), DateTime.Now.ToString("yyyy-MM-dd"));
        output = checkedToday.Run("CHECKLICENSE");
        Assert.Contains("\nixriZo loaded successfully.", output);
        Assert.Contains("\nixriZo: the plugin is licensed.", output);
        Assert.DoesNotContain(Licence.Message, output);
    }
}
