/*
 * Stand-ins for the servers the suite calls and cannot reach here, one per run, on 127.0.0.1 and
 * the port given at start:
 *   Servers.exe licence <port>               the licence server (Licence.cs)
 *   Servers.exe commandlog <port> <file>     the command-log server (CommandLog.cs)
 *   Servers.exe aps <port> <folder>          Autodesk Platform Services (Aps.cs)
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Action<HttpListenerContext> handle = args[0] switch
            {
                "licence" => Licence.Handle,
                "commandlog" => new CommandLog(args[2]).Handle,
                "aps" => new Aps(args[2]).Handle,
                _ => throw new ArgumentException("Mode: licence, commandlog or aps."),
            };
            Start(int.Parse(args[1]), handle);
            Console.WriteLine($"{args[0]} stand-in on http://127.0.0.1:{args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 and the port, and answers each request with handle on a thread of
        /// its own, one request at a time. A request that fails (an unknown path or id) gets 404.
        /// </summary>
        public static HttpListener Start(int port, Action<HttpListenerContext> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    try { handle(context); }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"{context.Request.Url}: {ex.Message}");
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>Answers with the body as JSON (null members left out).</summary>
        public static void Reply(HttpListenerContext context, object body, int status = 200)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body,
                new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
