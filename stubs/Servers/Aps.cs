/*
 * Stand-in for Autodesk Platform Services as ACCHelper calls it (setting ACC_ApiBaseUrl).
 * Sign-in: GET /authentication/v2/authorize redirects to redirect_uri with a new code and the
 * state; POST /authentication/v2/token gives an access token, a refresh token and expires_in for a
 * code or a refresh token that it issued (each taken once).
 * Project and data APIs, over the folder tree given at start (hub/project/folders/files):
 *   GET /project/v1/hubs, /project/v1/hubs/{hub}/projects,
 *   /project/v1/hubs/{hub}/projects/{project}/topFolders,
 *   /data/v1/projects/{project}/folders/{folder}/contents?filter[type]=folders|items,
 *   /data/v1/projects/{project}/items/{item}.
 * Projects and folder contents come two a page, with links.next to the following page.
 * Every answer is computed from the tree: an id is the hex of the path relative to the tree (hubs
 * and projects with the "b." prefix), a file's size and modification time are the file system's.
 * These need an access token that it issued, else 401.
 */
using System.Net;
using System.Text;

namespace Servers
{
    public sealed class Aps
    {
        private const int PerPage = 2;

        private readonly string _root;
        private readonly HashSet<string> _codes = new(), _refreshTokens = new(), _accessTokens = new();

        public Aps(string root) => _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>The id of a hub, project, folder or file: the hex of its path relative to the tree.</summary>
        public static string Id(string relativePath) =>
            BitConverter.ToString(Encoding.UTF8.GetBytes(relativePath.Replace('\\', '/'))).Replace("-", "");

        private string PathOf(string id)
        {
            var hex = id.StartsWith("b.") ? id.Substring(2) : id;
            var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16));
            return Path.Combine(_root, Encoding.UTF8.GetString(bytes.ToArray()));
        }

        private object Entry(string path, string type, string prefix = "")
        {
            var name = Path.GetFileName(path);
            return new { type, id = prefix + Id(path.Substring(_root.Length + 1)), attributes = new { name, displayName = name } };
        }

        private object[] List(string folder, string type, string prefix = "") =>
            (type == "items" ? Directory.GetFiles(folder) : Directory.GetDirectories(folder))
            .OrderBy(p => p, StringComparer.Ordinal).Select(p => Entry(p, type, prefix)).ToArray();

        // The page that page[number] asks for (the first without it), with the filter kept in links.next.
        private static void ReplyPage(HttpListenerContext context, object[] entries)
        {
            var query = context.Request.QueryString;
            int.TryParse(query["page[number]"], out var page);
            var filter = query["filter[type]"] is { } type ? $"filter[type]={type}&" : "";
            var next = entries.Length > (page + 1) * PerPage
                ? new { href = $"{context.Request.Url.GetLeftPart(UriPartial.Path)}?{filter}page[number]={page + 1}" } : null;
            Program.Reply(context, new { data = entries.Skip(page * PerPage).Take(PerPage), links = new { next } });
        }

        public void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var query = request.QueryString;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var part = path.Split('/'); // "", "project" or "data", "v1", ...
            if (path == "/authentication/v2/authorize")
            {
                var code = Guid.NewGuid().ToString("N");
                _codes.Add(code);
                context.Response.Redirect($"{query["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(query["state"] ?? "")}");
            }
            else if (path == "/authentication/v2/token")
            {
                var form = new StreamReader(request.InputStream).ReadToEnd().Split('&').Select(p => p.Split('='))
                    .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
                if (!(form["grant_type"] == "authorization_code" ? _codes.Remove(form["code"]) : _refreshTokens.Remove(form["refresh_token"])))
                {
                    Program.Reply(context, new { error = "invalid_grant" }, 400);
                    return;
                }
                var (access, refresh) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
                _accessTokens.Add(access);
                _refreshTokens.Add(refresh);
                Program.Reply(context, new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = 3600 });
            }
            else if (!_accessTokens.Contains(request.Headers["Authorization"]?.Replace("Bearer ", "") ?? ""))
                Program.Reply(context, new { error = "Unauthorized" }, 401);
            else if (path == "/project/v1/hubs")
                Program.Reply(context, new { data = List(_root, "hubs", "b.") });
            else if (part.Length == 6 && part[5] == "projects")
                ReplyPage(context, List(PathOf(part[4]), "projects", "b."));
            else if (part.Length == 8 && part[7] == "topFolders")
                Program.Reply(context, new { data = List(PathOf(part[6]), "folders") });
            else if (part.Length == 8 && part[7] == "contents")
                ReplyPage(context, List(PathOf(part[6]), query["filter[type]"] == "items" ? "items" : "folders"));
            else if (part.Length == 7 && part[5] == "items")
            {
                var file = new FileInfo(PathOf(part[6]));
                Program.Reply(context, new
                {
                    data = new
                    {
                        type = "items",
                        id = part[6],
                        attributes = new
                        {
                            displayName = file.Name,
                            storageSize = file.Length,
                            lastModifiedTime = file.LastWriteTimeUtc.ToString("o"),
                            createUserName = Environment.UserName,
                            extension = new { type = "items:autodesk.bim360:File" },
                        },
                        relationships = new { tip = new { data = new { type = "versions", id = part[6] + "?version=1" } } },
                    },
                });
            }
            else
                context.Response.StatusCode = 404;
        }
    }
}
