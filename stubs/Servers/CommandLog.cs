/*
 * Stand-in for the command-log server (LoggingHelper, setting CommandLog_ApiWebUrl). It accepts
 * each post of daily counts and appends its JSON body as one line to the file given at start, so
 * that a run can read what arrived; it answers 200.
 */
using System.Net;

namespace Servers
{
    public sealed class CommandLog
    {
        private readonly string _file;

        public CommandLog(string file) => _file = file;

        public void Handle(HttpListenerContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream);
            File.AppendAllText(_file, reader.ReadToEnd().Replace("\r", "").Replace("\n", " ") + "\n");
            Program.Reply(context, new { received = true });
        }
    }
}
