using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Runs the host example as a child process, with the ixriZo plug-in loaded and a per-user folder
/// of its own (the licence state lives for the whole process). Settings go to config.json there.
/// </summary>
internal sealed class HostRun
{
    public string UserFolder { get; } = Path.Combine(Path.GetTempPath(), "ixrizo-" + Guid.NewGuid().ToString("N"));

    public string AppFolder => Path.Combine(UserFolder, "nortaRex");

    /// <summary>With no licence server given, the licence check goes to a closed port on this machine.</summary>
    public HostRun(string settingsJson = "{ \"License_ApiWebUrl\": \"http://127.0.0.1:9\", \"CommandLog_ApiWebUrl\": \"http://127.0.0.1:9\" }")
    {
        Directory.CreateDirectory(AppFolder);
        File.WriteAllText(Path.Combine(AppFolder, "config.json"), settingsJson);
    }

    /// <summary>Types the lines into the host and returns all that it printed.</summary>
    public string Run(params string[] lines)
    {
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "HostExample.exe")}\" ixriZo.dll")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = bin,
        };
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = UserFolder;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        if (!process.WaitForExit(60000)) process.Kill();
        return output.Result;
    }

    /// <summary>Starts a server stand-in in this process on a free port of 127.0.0.1; returns its address.</summary>
    public static string Serve(Action<HttpListenerContext> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Servers.Program.Start(port, handle);
        return "http://127.0.0.1:" + port;
    }
}
