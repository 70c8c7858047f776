using Xunit;

/// <summary>The plug-in as the host example loads it, one child process a test.</summary>
public class HostTests
{
    [Fact]
    public void LoadShowsTheGraceStatusWhenNoLicenceServerAnswers()
    {
        var output = new HostRun().Run();

        Assert.Contains("ixriZo loaded successfully.", output);
        Assert.Contains("[telvaRel] No server connection — offline mode (10 days remaining of grace period).", output);
        Assert.Contains("ixriZo terminated successfully.", output);
    }
}
