/*
 * Stand-in for the licence server (LicenseHelper, setting License_ApiWebUrl). It refuses every
 * check: each request gets allowed false and a message, which the plug-in shows as its status.
 */
using System.Net;

namespace Servers
{
    public static class Licence
    {
        public const string Message = "Licence refused by the licence server stand-in, which refuses every check.";

        public static void Handle(HttpListenerContext context) =>
            Program.Reply(context, new { allowed = false, message = Message });
    }
}
