/*
 * Maps a local drawing file under a configured workspace folder to an item in Autodesk
 * Construction Cloud and returns that item's metadata. The public methods run their async work on
 * the thread pool and block for the result. They catch every exception and report it in the active
 * document's editor or in the returned text. ResolveAndFetchAsync turns the path segments into a
 * hub, then a project, then folders, then a file, and finally fetches the item; each lookup pages
 * through `links.next` until it finds a match. Every API call first goes through
 * EnsureAccessTokenAsync, which tries the in-memory token, then the token file plus a refresh, and
 * finally a browser login. The static token fields are shared by all callers and saved to disk
 * after each token response.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

namespace telvaRel.Common
{
    /// <summary>
    /// Hämtar filmetadata för dokumentet i aktuellt AutoCAD-session via
    /// Autodesk Construction Cloud Data API. Inloggning sker i webbläsaren med
    /// OAuth 2.0 Authorization Code + PKCE mot Autodesk Platform; tokens cachas i
    /// användarens profil och förnyas automatiskt med refresh token.
    /// Workspace-sökväg, hub och callback-port konfigureras via konfigurationsfilen.
    /// </summary>
    public static class ACCHelper
    {
        private static readonly string ApiBaseUrl = ConfigurationHelper.GetValue("ACC_ApiBaseUrl", "https://developer.api.autodesk.com").TrimEnd('/');
        private static readonly string AuthorizeUrl = ApiBaseUrl + "/authentication/v2/authorize";
        private static readonly string TokenUrl    = ApiBaseUrl + "/authentication/v2/token";
        private static readonly string DataApiBase    = ApiBaseUrl + "/data/v1";
        private static readonly string ProjectApiBase = ApiBaseUrl + "/project/v1";

        // Publik PKCE-klient — inga hemligheter i koden.
        private const string ClientId = "YOUR_APS_CLIENT_ID";

        // ACC-konfigurationsnycklar i konfigurationsfilen.
        private const string CfgWorkspacePath = "ACC_WorkspacePath";
        /// <summary>
        /// When this value is set, it takes priority over every path-based hub choice in
        /// ResolveAndFetchAsync, even if the id is not in the listed hubs.
        /// </summary>
        private const string CfgHubId         = "ACC_HubId"; // valfri; auto-upptäcks om tom
        private const string CfgCallbackPort  = "ACC_CallbackPort";

        /// <summary>
        /// This one client is shared by every request, including token posts. A request that
        /// exceeds the 30-second timeout throws, and the public wrappers report that exception.
        /// </summary>
        private static readonly HttpClient _http = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// These three fields hold the token state that every API path shares. ParseAndStoreTokens
        /// and LoadTokenFromDisk write them, and ClearCachedToken resets them.
        /// </summary>
        private static string? _accessToken;
        private static string? _refreshToken;
        /// <summary>
        /// This value is UTC when set from a token response. The MinValue start makes the first
        /// freshness check fail, so a token is loaded, refreshed or requested.
        /// </summary>
        private static DateTime _tokenExpiry = DateTime.MinValue;
        /// <summary>
        /// The token cache file lives in the user's roaming application-data folder.
        /// SaveTokenToDisk creates the subfolder when needed.
        /// </summary>
        private static readonly string _tokenFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "nortaRex", "acc_token.json");

        /// <summary>
        /// Returns null when no drawing is active; otherwise it resolves the drawing database's
        /// file name.
        /// </summary>
        public static AccFileMetadata? GetCurrentDocumentMetadata()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            return GetFileMetadataByPath(doc.Database.Filename);
        }

        /// <summary>
        /// Returns null after writing an editor message for each failure: missing config, a file
        /// outside the workspace, a path that is too short, or any exception thrown while logging
        /// in or resolving.
        /// </summary>
        public static AccFileMetadata? GetFileMetadataByPath(string fullFilePath)
        {
            // The document is captured before the try block so the catch block can also report
            // through its editor.
            var doc = Application.DocumentManager.MdiActiveDocument;
            try
            {
                var workspacePath = ConfigurationHelper.GetValue(CfgWorkspacePath, "");
                if (string.IsNullOrEmpty(workspacePath))
                {
                    doc?.Editor.WriteMessage(
                        $"\nACC: Workspace path missing. Set {CfgWorkspacePath} in the config file.");
                    return null;
                }

                var fullPath = Path.GetFullPath(fullFilePath);
                // The root is normalized to exactly one trailing separator so the prefix test
                // matches whole folder names. With root "C:\Work", the prefix is "C:\Work\", so
                // "C:\Workspace\a.dwg" is rejected.
                var normalRoot = Path.GetFullPath(workspacePath).TrimEnd(Path.DirectorySeparatorChar)
                                 + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(normalRoot, StringComparison.OrdinalIgnoreCase))
                {
                    doc?.Editor.WriteMessage($"\nACC: File is not located under the workspace path '{workspacePath}'.");
                    return null;
                }

                // Task.Run runs the async chain on a pool thread, so its awaits do not need the
                // blocked calling thread. The token is obtained before the path length is checked,
                // so even a path that is too short can start a login.
                var token = Task.Run(() => EnsureAccessTokenAsync(ClientId)).GetAwaiter().GetResult();

                // relPath: e.g. "ProjectName/FolderA/FolderB/file.dwg"
                var relPath = fullPath.Substring(normalRoot.Length);
                // Empty segments are dropped: "HubA\Proj\F1\a.dwg" becomes
                // ["HubA","Proj","F1","a.dwg"]. At least a project and a file name are required
                // here; ResolveAndFetchAsync checks again after removing a hub segment.
                var parts = relPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    doc?.Editor.WriteMessage("\nACC: Path is too short to determine project and file name.");
                    return null;
                }

                // GetAwaiter().GetResult() rethrows the inner exception itself rather than an
                // AggregateException, so the catch block shows the InvalidOperationException
                // message directly.
                return Task.Run(() => ResolveAndFetchAsync(token, parts)).GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                doc?.Editor.WriteMessage($"\nACC-fel: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Resolve hub, project, folders and file from the path parts and fetch the file's metadata.
        /// The first path part may name the hub; otherwise the configured or only hub is used.
        /// </summary>
        private static async Task<AccFileMetadata?> ResolveAndFetchAsync(string token, string[] parts)
        {
            // ListHubsAsync throws when the account has no hubs, so every branch below can rely on
            // at least one entry.
            var hubs = await ListHubsAsync(token).ConfigureAwait(false);
            var configuredHubId = ConfigurationHelper.GetValue(CfgHubId, "");

            string hubId;
            string[] remaining;
            // Hub choice follows this order: configured id, then a first segment that names a hub,
            // then the only hub, and otherwise an error that lists the hub names.
            if (!string.IsNullOrEmpty(configuredHubId))
            {
                hubId = configuredHubId;
                // This is a reverse lookup from id to name; Key is null when the configured id is
                // not listed. The first segment is dropped only if it equals that hub's name. With
                // hub "HubA", ["HubA","P","a.dwg"] leaves ["P","a.dwg"], while ["P","a.dwg"] stays
                // unchanged.
                var configuredHubName = hubs.FirstOrDefault(kv => kv.Value == configuredHubId).Key;
                remaining = configuredHubName != null &&
                            string.Equals(parts[0], configuredHubName, StringComparison.OrdinalIgnoreCase)
                    ? parts[1..] : parts;
            }
            else if (hubs.TryGetValue(parts[0], out var hubIdFromPath))
            {
                // The name lookup ignores case because of the dictionary comparer, so the segment
                // "huba" selects hub "HubA".
                hubId = hubIdFromPath;
                remaining = parts[1..];
            }
            else if (hubs.Count == 1)
            {
                // With a single hub, the whole path is treated as project-relative, and nothing is
                // stripped.
                hubId = hubs.Values.First();
                remaining = parts;
            }
            else
            {
                var hubList = string.Join(", ", hubs.Keys.Select(n => "'" + n + "'"));
                throw new InvalidOperationException(
                    $"ACC: Multiple hubs found ({hubList}) but none matches the path. Set {CfgHubId} in the config file.");
            }

            // Removing the hub can leave too few segments. For example, ["HubA","a.dwg"] becomes
            // ["a.dwg"], which has no project, so it throws.
            if (remaining.Length < 2)
                throw new InvalidOperationException("ACC: Path is too short after the hub segment.");

            var projectName = remaining[0];
            var filename    = remaining[^1];
            // The middle segments are folders: ["P","F1","F2","a.dwg"] gives ["F1","F2"], and
            // ["P","a.dwg"] gives an empty array, which means the project root.
            var folderParts = remaining.Length > 2 ? remaining[1..^1] : Array.Empty<string>();
            // The display name is used only in error messages. It falls back to the raw id when
            // the configured id has no listed name.
            var hubDisplayName = hubs.FirstOrDefault(kv => kv.Value == hubId).Key ?? hubId;

            // actualName is the project's spelling as returned by the API, which may differ from
            // the path segment in case or punctuation.
            var (projectId, actualName) = await FindProjectByNameAsync(token, hubId, projectName).ConfigureAwait(false);
            if (projectId == null)
                throw new InvalidOperationException($"ACC: Project '{projectName}' not found in hub '{hubDisplayName}'.");

            var folderId = await NavigateFoldersAsync(token, hubId, projectId, folderParts).ConfigureAwait(false);
            if (folderId == null)
                throw new InvalidOperationException(
                    $"ACC: Folder '{string.Join("/", folderParts)}' not found in project '{actualName}'.");

            var itemId = await FindItemInFolderAsync(token, projectId, folderId, filename).ConfigureAwait(false);
            if (itemId == null)
                throw new InvalidOperationException("ACC: File '" + filename + "' not found in folder.");

            var meta = await FetchFileMetadataAsync(token, projectId, itemId).ConfigureAwait(false);
            if (meta != null)
            {
                meta.HubId      = hubId;
                // HubId and FolderPath are filled in here because ParseItemMetadata sees only the
                // item JSON. The marker text stands in for an empty folder path.
                meta.FolderPath = folderParts.Length != 0 ? string.Join("/", folderParts) : "(projektroten)";
            }
            return meta;
        }

        /// <summary>
        /// Forget the cached tokens in memory and on disk so the next call logs in again.
        /// </summary>
        public static void ClearCachedToken()
        {
            // Resetting all three fields stops EnsureAccessTokenAsync from reusing the in-memory
            // token or refreshing with the old refresh token.
            _accessToken  = null;
            _refreshToken = null;
            _tokenExpiry  = DateTime.MinValue;
            try
            {
                // The file is deleted so LoadTokenFromDisk cannot restore the tokens. If deletion
                // fails, the error is ignored and the file may be read again on the next call.
                if (File.Exists(_tokenFilePath))
                    File.Delete(_tokenFilePath);
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// List all hub display names.
        /// The user can then decide which hub to configure as the default ACC_HubId,
        /// rather than a string hardcoded in the code.
        /// </summary>
        public static List<string> GetHubNames()
        {
            // On any failure, including a cancelled login, the error is reported and an empty list
            // is returned instead of throwing.
            try { return Task.Run(() => GetHubNamesAsync()).GetAwaiter().GetResult(); }
            catch (System.Exception ex) { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nACC-fel: {ex.Message}"); return new List<string>(); }
        }

        private static async Task<List<string>> GetHubNamesAsync()
        {
            var token = await EnsureAccessTokenAsync(ClientId).ConfigureAwait(false);
            var hubs  = await ListHubsAsync(token).ConfigureAwait(false);
            return hubs.Keys.ToList();
        }

        /// <summary>
        /// List all ACC projects in the first available hub — for debugging only.
        /// </summary>
        public static List<string> GetProjectNames()
        {
            // This wrapper follows the same pattern as GetHubNames: it reports the error and
            // returns an empty list on failure.
            try { return Task.Run(() => GetProjectNamesAsync()).GetAwaiter().GetResult(); }
            catch (System.Exception ex) { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nACC-fel: {ex.Message}"); return new List<string>(); }
        }

        private static async Task<List<string>> GetProjectNamesAsync()
        {
            var token  = await EnsureAccessTokenAsync(ClientId).ConfigureAwait(false);
            var hubs   = await ListHubsAsync(token).ConfigureAwait(false);
            // First() cannot fail here because ListHubsAsync never returns an empty map. The hub
            // used is whichever the dictionary enumerates first.
            var hubId  = hubs.Values.First();
            var projects = new List<string>();

            var url = $"{ProjectApiBase}/hubs/{Uri.EscapeDataString(hubId)}/projects";
            // The loop follows the JSON:API `links.next.href` as an absolute URL until a page has
            // no next link.
            while (url != null)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // GetProperty throws when the body has no data member. That exception reaches the
                // public wrapper, which reports it.
                if (root.GetProperty("data") is { } data)
                    foreach (var item in data.EnumerateArray())
                        if (item.TryGetProperty("attributes", out var attr) &&
                            attr.TryGetProperty("name", out var name))
                            projects.Add(name.GetString() ?? "");

                url = root.TryGetProperty("links", out var links) &&
                      links.TryGetProperty("next", out var next) &&
                      next.TryGetProperty("href", out var href)
                    ? href.GetString() : null;
            }
            return projects;
        }

        /// <summary>
        /// Return hubs as a name→id dictionary (OrdinalIgnoreCase so name-based lookup is trivial).
        /// </summary>
        private static async Task<Dictionary<string, string>> ListHubsAsync(string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{ProjectApiBase}/hubs");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);

            // The case-insensitive comparer lets path segments and configured names find a hub
            // regardless of case.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (doc.RootElement.GetProperty("data") is { } data)
            {
                foreach (var item in data.EnumerateArray())
                {
                    var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    var name = item.TryGetProperty("attributes", out var attr) &&
                               attr.TryGetProperty("name", out var nameEl)
                               ? nameEl.GetString() : null;
                    // Entries without an id or name are skipped. When two hubs share a name, the
                    // later one overwrites the earlier.
                    if (id != null && name != null)
                        result[name] = id;
                }
            }
            if (result.Count == 0) throw new InvalidOperationException("ACC: No hubs found for the logged-in account.");
            return result;
        }

        /// <summary>
        /// List projects in hub and return (projectId, projectName) for a case-insensitive
        /// or normalized name match.
        /// </summary>
        private static async Task<(string? id, string? name)> FindProjectByNameAsync(
            string token, string hubId, string projectName)
        {
            // Normalize both sides by stripping non-alphanumeric characters and lowercasing
            // so differences in case, spaces and punctuation don't prevent a match.
            string normalizedProjectName = Normalize(projectName);
            // Pages are read in order, and the first matching project on any page is returned
            // without fetching later pages.
            var url = $"{ProjectApiBase}/hubs/{Uri.EscapeDataString(hubId)}/projects";
            while (url != null)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                if (root.GetProperty("data") is { } data)
                    foreach (var item in data.EnumerateArray())
                        if (item.TryGetProperty("id", out var idEl) &&
                            item.TryGetProperty("attributes", out var attr) &&
                            attr.TryGetProperty("name", out var nameEl))
                        {
                            var name = nameEl.GetString();
                            // A project matches on a case-insensitive exact name or on equal
                            // Normalize results. "Bridge-North 2" and "bridge north 2" both
                            // normalize to "bridgenorth2". Because char.IsLetterOrDigit is
                            // Unicode-aware, letters such as "å" are kept.
                            if (name != null &&
                                (string.Equals(name, projectName, StringComparison.OrdinalIgnoreCase)
                                 || Normalize(name) == normalizedProjectName))
                                return (idEl.GetString(), name);
                        }

                url = root.TryGetProperty("links", out var links) &&
                      links.TryGetProperty("next", out var next) &&
                      next.TryGetProperty("href", out var href)
                    ? href.GetString() : null;
            }
            // A null id tells ResolveAndFetchAsync to throw "not found".
            return (null, null);
        }

        /// <summary>
        /// Navigate from projektroten down through folderParts.
        /// Returns the ACC folder ID for the folder in which the file lives.
        /// </summary>
        private static async Task<string?> NavigateFoldersAsync(
            string token, string hubId, string projectId, string[] folderParts)
        {
            // Start at project root (topFolders = projektroten)
            var url = $"{ProjectApiBase}/hubs/{Uri.EscapeDataString(hubId)}" +
                      $"/projects/{Uri.EscapeDataString(projectId)}/topFolders";
            // The top-folder list is fetched in a single request without following links.next.
            // With no folder parts, the method returns the first id in the name→id map, or null
            // when there are no top folders.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            // Collect top folder IDs by name
            string? currentFolderId = null;
            using var doc = JsonDocument.Parse(body);

            // Build mapping name→id of top folders
            var topFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Top folders are keyed by their displayName attribute and compared
            // case-insensitively. A duplicate display name keeps the last id.
            if (doc.RootElement.GetProperty("data") is { } data)
                foreach (var item in data.EnumerateArray())
                {
                    var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    var name = item.TryGetProperty("attributes", out var attr) &&
                               attr.TryGetProperty("displayName", out var nameEl)
                               ? nameEl.GetString() : null;
                    if (id != null && name != null)
                        topFolders[name] = id;
                }

            // No folder path → project root itself is the target folder
            if (folderParts.Length == 0)
                return topFolders.Values.FirstOrDefault();

            // The first folder part must name a top folder; only the deeper levels are looked up
            // through FindSubFolderAsync. ["F1","F2"] means top folder "F1", then subfolder "F2".
            if (!topFolders.TryGetValue(folderParts[0], out currentFolderId))
                return null;

            // Follow remaining folder levels
            for (int i = 1; i < folderParts.Length; i++)
            {
                currentFolderId = await FindSubFolderAsync(
                    token, projectId, currentFolderId, folderParts[i]).ConfigureAwait(false);
                // The walk stops at the first missing level, and the caller reports the whole
                // folder path as not found.
                if (currentFolderId == null) return null;
            }
            return currentFolderId;
        }

        /// <summary>
        /// Look for a subfolder by name in a specific folder (via Data API).
        /// </summary>
        private static async Task<string?> FindSubFolderAsync(
            string token, string projectId, string parentFolderId, string folderName)
        {
            // Data API project ids carry a "b." prefix, which is added only when missing: "123"
            // becomes "b.123", and "b.123" is left unchanged.
            var dataProjectId = projectId.StartsWith("b.") ? projectId : "b." + projectId;
            var url = $"{DataApiBase}/projects/{Uri.EscapeDataString(dataProjectId)}" +
                      $"/folders/{Uri.EscapeDataString(parentFolderId)}/contents" +
                      $"?filter[type]=folders";
            while (url != null)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var data = doc.RootElement.GetProperty("data");
                // The first folder whose displayName matches case-insensitively is returned, even
                // if later pages hold another folder with the same name.
                foreach (var item in data.EnumerateArray())
                    if (item.TryGetProperty("id", out var idEl) &&
                        item.TryGetProperty("attributes", out var attr) &&
                        attr.TryGetProperty("displayName", out var nameEl) &&
                        string.Equals(nameEl.GetString(), folderName, StringComparison.OrdinalIgnoreCase))
                        return idEl.GetString();

                url = doc.RootElement.TryGetProperty("links", out var links) &&
                      links.TryGetProperty("next", out var next) &&
                      next.TryGetProperty("href", out var href)
                    ? href.GetString() : null;
            }
            return null;
        }

        /// <summary>
        /// Search for an item (file) by name in a specific folder (via Data API).
        /// </summary>
        private static async Task<string?> FindItemInFolderAsync(
            string token, string projectId, string folderId, string filename)
        {
            // The prefix is added the same way as in FindSubFolderAsync. The filter limits the
            // results to items, so folders with the file's name cannot match.
            var dataProjectId = projectId.StartsWith("b.") ? projectId : "b." + projectId;
            var url = $"{DataApiBase}/projects/{Uri.EscapeDataString(dataProjectId)}" +
                      $"/folders/{Uri.EscapeDataString(folderId)}/contents" +
                      $"?filter[type]=items";
            while (url != null)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var data = doc.RootElement.GetProperty("data");
                // The file name is compared case-insensitively against each item's displayName,
                // and the first match on any page wins.
                foreach (var item in data.EnumerateArray())
                    if (item.TryGetProperty("id", out var idEl) &&
                        item.TryGetProperty("attributes", out var attr) &&
                        attr.TryGetProperty("displayName", out var nameEl) &&
                        string.Equals(nameEl.GetString(), filename, StringComparison.OrdinalIgnoreCase))
                        return idEl.GetString();

                url = doc.RootElement.TryGetProperty("links", out var links) &&
                      links.TryGetProperty("next", out var next) &&
                      next.TryGetProperty("href", out var href)
                    ? href.GetString() : null;
            }
            return null;
        }

        /// <summary>
        /// Return cached access token, refresh with refresh token, or start interactive browser login.
        /// </summary>
        private static async Task<string> EnsureAccessTokenAsync(string clientId)
        {
            // A 60-second margin treats a nearly expired token as stale. With an expiry of
            // 12:00:00, a call at 11:59:30 skips the cached token.
            if (_accessToken != null && DateTime.UtcNow < _tokenExpiry.AddSeconds(-60))
                return _accessToken;

            // Loading overwrites the in-memory fields with any values stored in the file. A loaded
            // access token is not returned directly; if a refresh token exists, a refresh always
            // happens next.
            LoadTokenFromDisk();

            if (_refreshToken != null)
            {
                // If the refresh fails for any reason, the refresh token is dropped and the method
                // falls through to an interactive login.
                try { await RefreshAccessTokenAsync(clientId).ConfigureAwait(false); return _accessToken!; }
                catch { _refreshToken = null; /* token expired, login again */ }
            }

            // AuthorizeAsync stores the new tokens through ParseAndStoreTokens, so _accessToken is
            // set once it returns without throwing.
            await AuthorizeAsync(clientId).ConfigureAwait(false);
            return _accessToken!;
        }

        /// <summary>
        /// Authorization Code + PKCE: open the browser, listen for a loopback redirect with the
        /// authorization code, then exchange the code for tokens. No client secret involved, so the
        /// plugin is self-contained (no IIS/server needed).
        /// </summary>
        private static async Task AuthorizeAsync(string clientId)
        {
            // Under OAuth, the redirect URI built from this port must be sent again unchanged in
            // ExchangeCodeForTokenAsync.
            int port = ConfigurationHelper.GetIntValue(CfgCallbackPort, 8080);
            var redirectUri = $"http://localhost:{port}/callback";
            // The verifier stays local until the code exchange; only its hash goes into the
            // browser URL.
            var (codeVerifier, codeChallenge) = GeneratePkce();
            var state = GenerateRandomString(16);

            // The scope's space is already encoded as %20. The challenge and state use base64url
            // characters, so they need no further escaping.
            var authUrl = $"{AuthorizeUrl}?response_type=code" +
                          $"&client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                          $"&scope=data:read%20account:read" +
                          $"&code_challenge={codeChallenge}&code_challenge_method=S256" +
                          $"&state={state}";

            // Bind on both loopback addresses if available, in case the OS resolves
            // "localhost" to IPv6 ([::1]) while the browser uses IPv4 (127.0.0.1).
            var listeners = new List<TcpListener>();
            // A failure to bind on either address is ignored. Login continues as long as at least
            // one listener started.
            foreach (var addr in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                try
                {
                    var l = new TcpListener(addr, port);
                    l.Start();
                    listeners.Add(l);
                }
                catch { /* already bound (e.g. another process/stay alive) — ignore */ }
            }
            if (listeners.Count == 0)
                throw new InvalidOperationException($"ACC: Could not start listener on port {port}.");

            // 3‑minute safety cap so the AutoCAD thread never hangs forever if the user abandons login.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            try
            {
                // UseShellExecute hands the URL to the system's default browser instead of trying
                // to run it as a program.
                Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
                Application.DocumentManager.MdiActiveDocument
                    ?.Editor.WriteMessage("\nACC: Browser opened – sign in with your Autodesk account...");

                // Each listener accepts under the shared cancellation token, and the first
                // connection on either address wins. The other pending accept ends when its
                // listener is stopped in the finally block.
                var pendingTasks = listeners.Select(l => l.AcceptTcpClientAsync(cts.Token).AsTask()).ToArray();
                Task<TcpClient> connectedTask;
                TcpClient acceptedClient;
                try
                {
                    connectedTask = await Task.WhenAny(pendingTasks).ConfigureAwait(false);
                    // WhenAny itself does not throw. Awaiting the finished task rethrows its
                    // result, so the three-minute cancellation surfaces here as
                    // OperationCanceledException.
                    acceptedClient = await connectedTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw new InvalidOperationException("ACC: Timeout – no login received within 3 minutes."); }

                using var client = acceptedClient;

                // Only the first accepted connection is read. If it carries no code parameter,
                // login fails instead of waiting for another request.
                string? code = await ReadCallbackCodeAsync(client).ConfigureAwait(false);
                if (string.IsNullOrEmpty(code))
                    throw new InvalidOperationException("ACC: No authorization code received from Autodesk.");

                // The exchange stores and saves the tokens as a side effect; nothing is returned.
                await ExchangeCodeForTokenAsync(code, clientId, redirectUri, codeVerifier).ConfigureAwait(false);
            }
            finally
            {
                // Stopping every listener on success, failure or timeout frees the port for the
                // next login.
                foreach (var l in listeners) l.Stop();
            }
        }

        /// <summary>
        /// Read the HTTP request from the browser, extract ?code=…, and send a closing response page.
        /// Always closes the stream in a finally block (no leaked NetworkStream).
        /// </summary>
        private static async Task<string?> ReadCallbackCodeAsync(TcpClient client)
        {
            using var stream = client.GetStream();
            var buffer = new byte[8192];
            // The request line is expected to arrive within this single read of up to 8192 bytes.
            int read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            var request = Encoding.UTF8.GetString(buffer, 0, read);

            string? code = null;
            // A typical first line is "GET /callback?code=abc&state=xyz HTTP/1.1". Its second
            // space-separated token is the path with its query string.
            var firstLine = request.Split('\n')[0].Trim();
            if (firstLine.StartsWith("GET ", StringComparison.OrdinalIgnoreCase))
            {
                var path = firstLine.Split(' ')[1]; // "/callback?code=..."
                var qIdx = path.IndexOf('?');
                if (qIdx >= 0)
                {
                    foreach (var kv in path.Substring(qIdx + 1).Split('&'))
                    {
                        // Only pairs that split into exactly two parts count. The first "code"
                        // pair wins, and its value is percent-decoded.
                        var parts = kv.Split('=');
                        if (parts.Length == 2 && parts[0] == "code")
                        {
                            code = Uri.UnescapeDataString(parts[1]);
                            break;
                        }
                    }
                }
            }

            // The page is sent whether or not a code was found. Content-Length counts UTF-8 bytes
            // because the dash in the text takes more than one byte.
            var html = "<html><body><h3>Login complete – you can close this tab.</h3></body></html>";
            var resp = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                       $"Content-Length: {Encoding.UTF8.GetByteCount(html)}\r\n" +
                       "Connection: close\r\n\r\n" + html;
            var bytes = Encoding.UTF8.GetBytes(resp);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);

            return code;
        }

        private static async Task ExchangeCodeForTokenAsync(
            string code, string clientId, string redirectUri, string codeVerifier)
        {
            // No client secret is sent. The verifier lets the token endpoint check it against the
            // challenge sent in the authorize URL.
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"]    = "authorization_code",
                ["code"]          = code,
                ["client_id"]     = clientId,
                ["redirect_uri"]  = redirectUri,
                ["code_verifier"] = codeVerifier
            });
            // A non-success status throws, and the exception passes through AuthorizeAsync to the
            // caller's catch block.
            var resp = await _http.PostAsync(TokenUrl, content).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            ParseAndStoreTokens(json);
        }

        private static async Task RefreshAccessTokenAsync(string clientId)
        {
            // The caller, EnsureAccessTokenAsync, calls this only when _refreshToken is not null.
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = _refreshToken!,
                ["client_id"]     = clientId
            });
            var resp = await _http.PostAsync(TokenUrl, content).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // If the response omits a new refresh token, ParseAndStoreTokens keeps the current
            // one.
            ParseAndStoreTokens(json);
        }

        /// <summary>
        /// PKCE S256 is used. The verifier is 64 random bytes in base64url (86 characters), and the
        /// challenge is the base64url SHA-256 of the verifier's ASCII bytes (43 characters once the
        /// single "=" is trimmed).
        /// </summary>
        private static (string verifier, string challenge) GeneratePkce()
        {
            var verifier = GenerateRandomString(64);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.ASCII.GetBytes(verifier));
            var challenge = Convert.ToBase64String(hash)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return (verifier, challenge);
        }

        /// <summary>
        /// The method returns byteLength random bytes as unpadded base64url. For example, 16 bytes
        /// make 24 base64 characters, and trimming "==" leaves 22.
        /// </summary>
        private static string GenerateRandomString(int byteLength)
        {
            var bytes = new byte[byteLength];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static void ParseAndStoreTokens(string json)
        {
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws if access_token is absent, and a null value throws the explicit
            // error, so a stored access token is never null.
            _accessToken  = doc.RootElement.GetProperty("access_token").GetString()
                            ?? throw new InvalidOperationException("ACC: Ingen access_token i svaret.");
            // A missing expires_in defaults to 3600 seconds. The expiry is counted from the time
            // the response is parsed.
            var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var exp) ? exp.GetInt32() : 3600;
            _tokenExpiry  = DateTime.UtcNow.AddSeconds(expiresIn);
            if (doc.RootElement.TryGetProperty("refresh_token", out var rt))
                _refreshToken = rt.GetString();
            // Both token responses, from a login and from a refresh, are saved to disk here.
            SaveTokenToDisk();
        }

        private static void SaveTokenToDisk()
        {
            try
            {
                // The directory is created first because the profile subfolder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(_tokenFilePath)!);
                var data = new
                {
                    access_token  = _accessToken,
                    refresh_token = _refreshToken,
                    expiry        = _tokenExpiry
                };
                // System.Text.Json writes the expiry as an ISO 8601 string, which
                // LoadTokenFromDisk reads back with DateTime.TryParse.
                File.WriteAllText(_tokenFilePath, JsonSerializer.Serialize(data));
            }
            catch { // best effort
            }
        }

        /// <summary>
        /// Each field is replaced only when present and readable. An expiry that cannot be parsed
        /// leaves the current value, and a missing file changes nothing.
        /// </summary>
        private static void LoadTokenFromDisk()
        {
            try
            {
                if (!File.Exists(_tokenFilePath)) return;
                var json = File.ReadAllText(_tokenFilePath);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("access_token", out var at))
                    _accessToken = at.GetString();
                if (doc.RootElement.TryGetProperty("refresh_token", out var rt))
                    _refreshToken = rt.GetString();
                if (doc.RootElement.TryGetProperty("expiry", out var exp) &&
                    DateTime.TryParse(exp.GetString(), out var dt))
                    _tokenExpiry = dt;
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Diagnostic: call the hubs API and return the HTTP status and raw response body.
        /// </summary>
        public static string GetRawHubsJson()
        {
            // This wrapper returns the error text instead of throwing or writing to the editor.
            try { return Task.Run(() => GetRawHubsJsonAsync()).GetAwaiter().GetResult(); }
            catch (System.Exception ex) { return "Fel: " + ex.Message; }
        }

        /// <summary>
        /// Strip non-alphanumeric characters and lowercase, so project names that differ only
        /// in case, spaces or hyphens can still match a path component.
        /// </summary>
        internal static string Normalize(string s) =>
            new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        /// <summary>
        /// Unlike the other calls, this one does not check the status code, so error responses come
        /// back with their status line and body.
        /// </summary>
        private static async Task<string> GetRawHubsJsonAsync()
        {
            var token = await EnsureAccessTokenAsync(ClientId).ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ProjectApiBase}/hubs");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            var status = $"HTTP {(int)resp.StatusCode} {resp.StatusCode}\n";
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return status + body;
        }

        /// <summary>
        /// Fetch full metadata from ACC for a specific file (itemId).
        /// </summary>
        private static async Task<AccFileMetadata?> FetchFileMetadataAsync(
            string token, string projectId, string itemId)
        {
            // The same "b." prefix rule applies. The item request returns the item's own
            // attributes and its relationships.
            var dataProjectId = projectId.StartsWith("b.") ? projectId : "b." + projectId;
            var url = $"{DataApiBase}/projects/{Uri.EscapeDataString(dataProjectId)}" +
                      $"/items/{Uri.EscapeDataString(itemId)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ParseItemMetadata(body, projectId);
        }

        /// <summary>
        /// The data and attributes members are required and throw when absent. Every other field is
        /// optional and stays unset when missing.
        /// </summary>
        private static AccFileMetadata? ParseItemMetadata(string json, string projectId)
        {
            using var doc  = JsonDocument.Parse(json);
            var   data     = doc.RootElement.GetProperty("data");
            var   attrs    = data.GetProperty("attributes");

            var meta = new AccFileMetadata
            {
                ItemId      = data.TryGetProperty("id", out var idEl) ? idEl.GetString() : null,
                ProjectId   = projectId,
                DisplayName = attrs.TryGetProperty("displayName", out var dn) ? dn.GetString() : null,
                FileType    = attrs.TryGetProperty("extension", out var ext) &&
                              ext.TryGetProperty("type", out var et) ? et.GetString() : null,
            };

            // A timestamp that cannot be parsed leaves LastModified unset instead of failing the
            // whole result.
            if (attrs.TryGetProperty("lastModifiedTime", out var mod) &&
                DateTime.TryParse(mod.GetString(), out var modDate))
                meta.LastModified = modDate;

            // GetInt64 throws if storageSize is not a number; that exception surfaces through the
            // caller's catch block.
            if (attrs.TryGetProperty("storageSize", out var size))
                meta.FileSize = size.GetInt64();

            // CreatedBy takes the item's createUserName attribute as given.
            if (attrs.TryGetProperty("createUserName", out var creator))
                meta.CreatedBy = creator.GetString();

            // Tip → version ID
            if (data.TryGetProperty("relationships", out var rels) &&
                rels.TryGetProperty("tip", out var tip) &&
                tip.TryGetProperty("data", out var tipData) &&
                tipData.TryGetProperty("id", out var tipId))
                meta.VersionId = tipId.GetString();

            // The version id comes from the item's tip relationship when it is present.
            return meta;
        }
    }
}
