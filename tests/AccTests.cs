using System.Text.Json;
using telvaRel.Common;
using Xunit;

/// <summary>
/// ACCHelper against the Autodesk Platform Services stand-in serving a folder tree, each run with a
/// refresh token of its own in acc_token.json (the browser sign-in cannot start under Mono).
/// </summary>
public class AccTests
{
    /// <summary>
    /// The GUID gives each test process a folder of its own, so a tree left by an earlier run is
    /// not reused.
    /// </summary>
    private static readonly string Tree = Path.Combine(Path.GetTempPath(), "acc-" + Guid.NewGuid().ToString("N"));
    private static readonly string Deck = Path.Combine(Tree, "Alpha", "Tunnel - North", "Project Files", "Drawings", "Sections", "deck.dwg");
    private static readonly string Aps;

    static AccTests()
    {
        // The stand-in pages folder contents two a page: Sections and deck.dwg come on the second.
        foreach (var file in new[] { "Alpha/Harbour/Project Files/a.dwg", "Alpha/Quay/Project Files/b.dwg", "Beta/Depot/Project Files/c.dwg",
                                     "Alpha/Tunnel - North/Project Files/Drawings/Elevations/a.dwg", "Alpha/Tunnel - North/Project Files/Drawings/Plans/b.dwg",
                                     "Alpha/Tunnel - North/Project Files/Drawings/Sections/a.dwg", "Alpha/Tunnel - North/Project Files/Drawings/Sections/b.dwg" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Tree, file)));
            File.WriteAllText(Path.Combine(Tree, file), "");
        }
        // deck.dwg gets ten bytes and a fixed UTC write time, which DeckLine expects back as its
        // size and timestamp.
        Directory.CreateDirectory(Path.GetDirectoryName(Deck));
        File.WriteAllText(Deck, "0123456789");
        File.SetLastWriteTimeUtc(Deck, new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc));
        Aps = HostRun.Serve(new Servers.Aps(Tree).Handle);
    }

    /// <summary>A host run with these ACC settings, signed in as a user does with the stand-in (see README).</summary>
    private static HostRun Host(string? workspace, string? hubId = null)
    {
        var run = new HostRun(JsonSerializer.Serialize(new
        {
            License_ApiWebUrl = "http://127.0.0.1:9",
            CommandLog_ApiWebUrl = "http://127.0.0.1:9",
            ACC_ApiBaseUrl = Aps,
            ACC_WorkspacePath = workspace,
            ACC_HubId = hubId,
        }));
        // Redirects are not followed, so the Location header of the authorize answer, which
        // carries the code, can be read.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = http.GetAsync(Aps + "/authentication/v2/authorize?redirect_uri=http%3A%2F%2Flocalhost%3A8080%2Fcallback&state=s").Result.Headers.Location;
        // Takes the first query parameter and strips its "code=" prefix, so the code must come
        // first in the redirect query.
        var code = redirect.Query.Split('&')[0].Substring("?code=".Length);
        var token = http.PostAsync(Aps + "/authentication/v2/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
        })).Result.Content.ReadAsStringAsync().Result;
        // Only the refresh token is written, in the acc_token.json that the plug-in reads from
        // this run's app folder.
        File.WriteAllText(Path.Combine(run.AppFolder, "acc_token.json"),
            JsonSerializer.Serialize(new { refresh_token = JsonDocument.Parse(token).RootElement.GetProperty("refresh_token").GetString() }));
        return run;
    }

    /// <summary>
    /// The expected line holds the name, size, UTC write time, item id with version 1, folder path
    /// inside the project, hub and project ids with a "b." prefix, and the user. All ids come from
    /// Servers.Aps.Id applied to paths relative to the tree.
    /// </summary>
    private static string DeckLine(string hub) =>
        $"\ndeck.dwg | 10 bytes | 2024-05-06T07:08:09.0000000Z | {Servers.Aps.Id(Deck.Substring(Tree.Length + 1))}?version=1 | Project Files/Drawings/Sections" +
        $" | b.{Servers.Aps.Id(hub)} | b.{Servers.Aps.Id(hub + "/Tunnel - North")} | {Environment.UserName}";

    [Fact]
    public void MetadataOfAFileInAProjectSubFolderWithTheHubInThePathOrSet()
    {
        // The project folder is spelled "TUNNEL NORTH" here, yet the "Tunnel - North" line is
        // expected, so the match must allow for the case and the dash.
        var inPath = Path.Combine(Tree, "Alpha", "TUNNEL NORTH", "Project Files", "Drawings", "Sections", "deck.dwg");
        Assert.Contains(DeckLine("Alpha"), Host(Tree).Run("ACCMETA", inPath));

        // With the workspace set to the hub folder itself, the path holds no hub name and
        // ACC_HubId picks the hub; "tunnel-north" still resolves to the project.
        var hubFolder = Path.Combine(Tree, "Alpha");
        var set = Path.Combine(hubFolder, "tunnel-north", "Project Files", "Drawings", "Sections", "deck.dwg");
        Assert.Contains(DeckLine("Alpha"), Host(hubFolder, "b." + Servers.Aps.Id("Alpha")).Run("ACCMETA", set));
    }

    [Fact]
    public void MetadataErrorsSayWhatCouldNotBeResolved()
    {
        // With no workspace setting, the message names the missing key and has no "ACC-fel"
        // prefix, unlike the lookup failures below.
        Assert.Contains("\nACC: Workspace path missing. Set ACC_WorkspacePath in the config file.", Host(null).Run("ACCMETA", Deck));

        // One host run with five failures in turn: a path outside the workspace, an unknown
        // project, an unknown folder, an unknown file, and a hub name found in neither hub.
        var output = Host(Tree).Run(
            "ACCMETA", "/elsewhere/deck.dwg",
            "ACCMETA", Path.Combine(Tree, "Alpha", "Nowhere", "Project Files", "a.dwg"),
            "ACCMETA", Path.Combine(Tree, "Alpha", "Quay", "Project Files", "Missing", "b.dwg"),
            "ACCMETA", Path.Combine(Tree, "Alpha", "Quay", "Project Files", "none.dwg"),
            "ACCMETA", Path.Combine(Tree, "Gamma", "Depot", "Project Files", "c.dwg"));
        Assert.Contains($"\nACC: File is not located under the workspace path '{Tree}'.", output);
        Assert.Contains("\nACC-fel: ACC: Project 'Nowhere' not found in hub 'Alpha'.", output);
        Assert.Contains("\nACC-fel: ACC: Folder 'Project Files/Missing' not found in project 'Quay'.", output);
        Assert.Contains("\nACC-fel: ACC: File 'none.dwg' not found in folder.", output);
        // Gamma matches no hub, and with two hubs and no ACC_HubId set, the lookup lists the hubs
        // it found and stops.
        Assert.Contains("\nACC-fel: ACC: Multiple hubs found ('Alpha', 'Beta') but none matches the path. Set ACC_HubId in the config file.", output);
    }

    [Fact]
    public void HubAndProjectNamesRawHubsAndClearingTheCachedToken()
    {
        var run = Host(Tree);
        // ACCNAMES runs before and after ACCCLEAR; the second run has no token, so it prints empty
        // lists and an error line.
        var output = run.Run("ACCNAMES", "ACCCLEAR", "ACCNAMES");

        // After the names, ACCNAMES prints the HTTP status line and the raw hubs JSON.
        Assert.Contains("\nHubs: Alpha, Beta\nProjects: Harbour, Quay, Tunnel - North\nHTTP 200 OK\n{\"data\":[{\"type\":\"hubs\"", output);
        Assert.Contains("\"attributes\":{\"name\":\"Beta\"", output);
        Assert.Contains("\nHubs: \nProjects: \nFel: ", output);
        // ACCCLEAR deletes the cached token file from the app folder.
        Assert.False(File.Exists(Path.Combine(run.AppFolder, "acc_token.json")));
    }
}
