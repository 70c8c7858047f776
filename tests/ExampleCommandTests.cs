using Xunit;

/// <summary>The example commands typed in the host with the sample drawing, one child process a run.</summary>
public class ExampleCommandTests
{
    [Fact]
    public void SolidPointsAndDrawingPropertiesArePrinted()
    {
        var output = new HostRun().Run("SOLIDPOINTS", "A", "top", "C-PIPE-PTS", "DOCPROPS");

        Assert.Contains("3 points created on layer C-PIPE-PTS:\n  (10,0,0.5)\n  (5,0,0.5)\n  (0,0,0.5)", output);
        Assert.Contains("Title: Sample drawing\nSubject: Bridge deck\nAuthor: J. Doe\n", output);
        Assert.Contains("Custom Filename: sample\nCustom Project No: P-1001", output);
    }

    [Fact]
    public void VersionNoticeComparesWithoutTheSuffixAndIsClaimedOncePerVersionWhileUnlicensed()
    {
        // grace.json holds the server version only: the load is refused, the command still answers.
        string Run(string serverVersion)
        {
            var run = new HostRun();
            File.WriteAllText(Path.Combine(run.AppFolder, "grace.json"), $"{{ \"ServerVersion\": \"{serverVersion}\" }}");
            return run.Run("VERSIONNOTICE", "VERSIONNOTICE");
        }

        var newer = Run("1.11.2.2-beta");
        Assert.Contains("ixriZo: LICENSE VALIDATION FAILED", newer);
        Assert.Contains("Latest version: 1.11.2.2-beta\nUpgrade available for 1.0.0.0: True\nUpgrade dialog claimed: True\nDisplay version: 1.11.2.2", newer);
        Assert.Contains("Upgrade dialog claimed: False", newer);

        Assert.Contains("Latest version: 1.0-rc1\nUpgrade available for 1.0.0.0: False", Run("1.0-rc1"));
    }
}
