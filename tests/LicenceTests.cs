using Servers;
using Xunit;

/// <summary>The licence check at load, against the licence stand-in or no server at all.</summary>
public class LicenceTests
{
    private static readonly string LicenceServer = HostRun.Serve(Licence.Handle);

    private static readonly string Settings =
        $"{{ \"License_ApiWebUrl\": \"{LicenceServer}\", \"CommandLog_ApiWebUrl\": \"http://127.0.0.1:9\" }}";

    [Fact]
    public void TheStandInsRefusalShowsTheBannerAndItsMessageAndRefusesCommands()
    {
        var output = new HostRun(Settings).Run("CHECKLICENSE", "CALCVALUE");

        Assert.Contains("ixriZo License Error!", output);
        Assert.Contains("\nixriZo: LICENSE VALIDATION FAILED\nAll plugin features disabled.", output);
        Assert.Contains("\nixriZo: the plugin is not licensed.\n" + Licence.Message, output);
        Assert.Contains("\nixriZo: CALCVALUE is disabled - the plugin license could not be validated.", output);
        // On refusal, the load success line is not printed at all.
        Assert.DoesNotContain("ixriZo loaded successfully.", output);
    }
}
