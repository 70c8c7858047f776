/*
 * Decides whether the current user, identified by domain and user name, is licensed. It asks a
 * licensing server at most once per local calendar day, and if the server cannot be reached it
 * falls back to an offline grace period. That grace period is measured from the last success
 * recorded in a JSON file under the roaming application data folder. CheckOnStartupAsync starts a
 * single shared DoCheckAsync task, and the task's outcome is cached in static session fields
 * guarded by _sessionLock, which IsLicensedNow, IsRunningOnGrace and StatusMessage read
 * afterwards. The same file stores the server's latest version and the version whose upgrade
 * notice was shown, and a named semaphore (CheckGate) serializes checks and file updates across
 * processes.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.DirectoryServices.ActiveDirectory;
using System.IO;

namespace telvaRel.Common
{
    public class LicenseHelper
    {
        private const string ApiWebUrl     = "https://licensing.example";
        private const string ApiLicensePHP = "cadanplugin/license.php";
        private const string ApiKey        = "YOUR_API_KEY";
        private const int    GraceDays     = 10;
        private const string CheckGateName = "nortaRex.LicenseCheck";

        /// <summary>
        /// Trailing slashes on the configured base are trimmed so exactly one slash separates it
        /// from the relative script path; the value is computed once at type initialization, so
        /// later configuration changes are not seen.
        /// </summary>
        private static readonly string ApiUrl =
            ConfigurationHelper.GetValue("License_ApiWebUrl", ApiWebUrl).TrimEnd('/') + "/" + ApiLicensePHP;

        /// <summary>
        /// Becomes true once DoCheckAsync finishes on any path; from then on _sessionResult answers
        /// every query without further network calls.
        /// </summary>
        private static bool                   _sessionChecked = false;
        private static bool                   _sessionResult  = false;
        /// <summary>
        /// Set only when the server was unreachable and grace was still valid; a successful
        /// RetryGraceAsync clears it.
        /// </summary>
        private static bool                   _sessionIsGrace = false;
        /// <summary>
        /// Holds the one in-flight check so concurrent callers await the same task; it is never
        /// reset.
        /// </summary>
        private static Task<bool>             _ongoingCheck   = null;
        private static readonly object        _sessionLock    = new object();
        /// <summary>
        /// MinValue lets the first RetryIfGrace call pass the cooldown at once.
        /// </summary>
        private static DateTime               _lastGraceRetry = DateTime.MinValue;
        private static readonly TimeSpan      GraceRetryCooldown = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan      GateTimeout     = TimeSpan.FromSeconds(15);

        private static readonly string GraceFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "nortaRex", "grace.json");

        /// <summary>
        /// One shared client with a 5-second timeout; a timeout throws, which DoCheckAsync handles
        /// like an unreachable server and turns into a grace decision.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        // ---------------------------------------------------------------
        // Kör licenskontrollen EN gång per session.
        // Alla anropare delar samma Task — ingen andra kontroll görs.
        // Returnerar true om tilldelad ELLER grace period är aktiv.
        // ---------------------------------------------------------------
        public static Task<bool> CheckOnStartupAsync()
        {
            // Testing and creating under the lock keeps two threads racing at startup from both
            // starting DoCheckAsync.
            lock (_sessionLock)
            {
                // After completion a finished task carrying the cached result is returned.
                if (_sessionChecked)
                    return Task.FromResult(_sessionResult);

                if (_ongoingCheck == null)
                    _ongoingCheck = DoCheckAsync();

                return _ongoingCheck;
            }
        }

        // ---------------------------------------------------------------
        // Sessionens faktiska licenskontroll. Servern kontaktas högst en
        // gång per dygn; är dagens kontroll redan registrerad i
        // grace.json godkänns sessionen direkt. Nås inte servern avgör
        // grace-perioden resultatet.
        // ---------------------------------------------------------------
        private static async Task<bool> DoCheckAsync()
        {
            // The gate is held across the whole check, including the server call, so a second
            // process waits and then usually finds today's success already recorded; if the gate
            // was not obtained the check runs anyway.
            using (var gate = CheckGate.Acquire())
            {
                // A success already recorded today counts as licensed without contacting the
                // server, and leaves StatusMessage and the grace flag untouched.
                if (IsCheckedToday())
                {
                    lock (_sessionLock)
                    {
                        _sessionChecked = true;
                        _sessionResult  = true;
                    }
                    return true;
                }

                var domain   = GetCurrentDomainName();
                var username = Environment.UserName;

                try
                {
                    // Network, HTTP body and JSON errors all land in the catch below, whereas a
                    // parsed reply with allowed false is a definitive denial with no grace.
                    var (allowed, message, serverVersion) = await CheckServerAsync(domain, username);
                    if (allowed)
                    {
                        // Stamps today's date and the current UTC time, which restarts the grace
                        // clock.
                        RecordSuccess(serverVersion);

                        lock (_sessionLock)
                        {
                            _sessionChecked = true;
                            _sessionResult  = true;
                        }
                        return true;
                    }

                    StatusMessage = message;
                    lock (_sessionLock)
                    {
                        _sessionChecked = true;
                        _sessionResult  = false;
                    }
                    return false;
                }
                catch
                {
                    // Grace is consulted only when the server could not be reached or its reply
                    // could not be read.
                    var (onGrace, _, graceMsg) = EvaluateGrace();
                    StatusMessage = onGrace
                        ? graceMsg
                        : "[telvaRel] No server connection and the 10-day offline grace period has expired.";

                    lock (_sessionLock)
                    {
                        _sessionChecked = true;
                        _sessionResult  = onGrace;
                        // Marking the session as grace is what allows RetryIfGrace to try the
                        // server again later.
                        _sessionIsGrace = onGrace;
                    }
                    return onGrace;
                }
            }
        }

        // ---------------------------------------------------------------
        // Grace-retry efter start
        //
        // Körs sessionen på grace görs ett tyst nytt försök mot servern,
        // högst en gång per 30 minuter. Lyckas det lämnar sessionen
        // grace-läget och statusmeddelandet nollställs.
        // ---------------------------------------------------------------
        public static bool IsRunningOnGrace
        {
            get
            {
                lock (_sessionLock) { return _sessionIsGrace; }
            }
        }

        /// <summary>
        /// Cheap to call repeatedly: it does nothing unless the session is on grace and the
        /// cooldown has elapsed.
        /// </summary>
        public static void RetryIfGrace()
        {
            lock (_sessionLock)
            {
                if (!_sessionIsGrace) return;
                // The timestamp is set before the attempt, so a failed try still waits the full 30
                // minutes; for example, a try at 10:00 blocks calls at 10:20 and allows one at
                // 10:31. Doing test and set under the lock stops two callers from both launching.
                if (DateTime.UtcNow - _lastGraceRetry < GraceRetryCooldown) return;
                _lastGraceRetry = DateTime.UtcNow;
            }
            // Fire-and-forget; RetryGraceAsync catches its own exceptions.
            _ = RetryGraceAsync();
        }

        private static async Task RetryGraceAsync()
        {
            try
            {
                var domain   = GetCurrentDomainName();
                var username = Environment.UserName;
                // Runs without CheckGate and sends GRACE_RETRY instead of STARTUP; a denial here
                // leaves the session on grace, unlike at startup where a denial ends it as
                // unlicensed.
                var (allowed, _, serverVersion) = await CheckServerAsync(domain, username, "GRACE_RETRY");
                if (allowed)
                {
                    RecordSuccess(serverVersion);
                    lock (_sessionLock)
                    {
                        _sessionResult  = true;
                        _sessionIsGrace = false;
                    }
                    // Clears the grace message so nothing is shown once the server confirms the
                    // license.
                    StatusMessage = null;
                }
            }
            catch
            {
                // Tyst — grace-läget består, vi försöker nästa gång.
            }
        }

        // ---------------------------------------------------------------
        // Meddelande som ska visas för användaren — sätts av
        // LicenseHelper. Null = inget att visa.
        // ---------------------------------------------------------------
        public static string StatusMessage { get; private set; }

        // ---------------------------------------------------------------
        // Är sessionen redan kontrollerad gäller dess resultat. Annars
        // krävs att grace-filen finns, och antingen att dagens kontroll
        // redan är registrerad eller att grace-perioden fortfarande gäller.
        // ---------------------------------------------------------------
        public static bool IsLicensedNow()
        {
            lock (_sessionLock)
            {
                // Once the session check is done its result wins, including a grace result.
                if (_sessionChecked) return _sessionResult;
            }

            // Before the session check, a missing file means not licensed, whereas EvaluateGrace
            // alone would grant first-run grace for a missing file.
            if (!File.Exists(GraceFilePath)) return false;
            if (!IsCheckedToday()) return EvaluateGrace().onGrace;
            return true;
        }

        // ---------------------------------------------------------------
        // Senast kända version enligt licensservern (lagras i grace.json
        // vid senaste lyckade kontakt). Null om ingen version är känd.
        // ---------------------------------------------------------------
        public static string LatestVersion
        {
            get
            {
                // The file is read on every access; an empty or whitespace version counts as
                // unknown.
                var version = LoadState()?.ServerVersion;
                return string.IsNullOrWhiteSpace(version) ? null : version;
            }
        }

        // ---------------------------------------------------------------
        // Sant om den laddade versionen är äldre än den senast kända
        // versionen från licensservern.
        // ---------------------------------------------------------------
        public static bool IsUpgradeAvailable(string loadedVersion, out string latestVersion)
        {
            // The out value is never null: it is empty when no version is known.
            latestVersion = LatestVersion ?? string.Empty;
            var loaded = ParseVersion(loadedVersion);
            var latest = ParseVersion(latestVersion);
            return loaded != null && latest != null && loaded < latest;
        }

        // ---------------------------------------------------------------
        // Markerar uppgraderingsmeddelandet för en version som visat.
        // Returnerar sant endast första gången för varje version.
        // ---------------------------------------------------------------
        public static bool TryClaimUpgradeDialog(string latestVersion)
        {
            if (string.IsNullOrWhiteSpace(latestVersion)) return false;
            // Load, compare and save run under the gate so two processes cannot both claim the
            // same version; a missing file or a failed write returns false. Claiming "2.0" returns
            // true once, then false for "2.0" again, and true for "2.1".
            using (CheckGate.Acquire())
            {
                var state = LoadState();
                if (state == null || state.UpgradeNoticeShownFor == latestVersion) return false;
                state.UpgradeNoticeShownFor = latestVersion;
                return Save(state);
            }
        }

        // Returnerar versionens inledande numeriska del, eller strängen
        // oförändrad om den saknar en sådan.
        // Icke-numeriska suffix ("1.11.2.2-beta") strippas.
        public static string DisplayVersion(string raw)
        {
            // A value with no numeric prefix, such as "beta", comes back unchanged.
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            var numeric = NumericPart(raw);
            return numeric.Length > 0 ? numeric : raw;
        }

        private static Version ParseVersion(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (!Version.TryParse(NumericPart(raw), out var v)) return null;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        // Den inledande sifferdelen av versionssträngen: "1.11.2.2-beta"
        // → "1.11.2.2"
        private static string NumericPart(string raw)
        {
            // Scans leading digits and dots only, and drops a trailing dot, so "2.5.-rc" gives
            // "2.5." and then "2.5".
            int end = 0;
            while (end < raw.Length && (char.IsDigit(raw[end]) || raw[end] == '.')) end++;
            return raw.Substring(0, end).TrimEnd('.');
        }
        // ---------------------------------------------------------------
        // Hämtar domännamnet för den inloggade maskinen
        // ---------------------------------------------------------------
        public static string GetCurrentDomainName()
        {
            // Tries the Active Directory domain first, which throws on a machine that is not
            // domain-joined, then the user's Windows domain, then the DNS domain, and finally
            // returns an empty string.
            try
            {
                return Domain.GetCurrentDomain().Name;
            }
            catch
            {
                try
                {
                    return Environment.UserDomainName;
                }
                catch
                {
                    try
                    {
                        return System.Net.NetworkInformation
                                   .IPGlobalProperties
                                   .GetIPGlobalProperties()
                                   .DomainName;
                    }
                    catch
                    {
                        return string.Empty;
                    }
                }
            }
        }

        // ---------------------------------------------------------------
        // Anropar licensservern
        // ---------------------------------------------------------------
        private static async Task<(bool allowed, string message, string version)>
            CheckServerAsync(string domain, string username, string command = "STARTUP")
        {
            // clientAt uses the round-trip ISO 8601 format of the UTC time.
            var payload = new
            {
                apiKey   = ApiKey,
                domain   = domain,
                username = username,
                command  = command,
                clientAt = DateTime.UtcNow.ToString("o")
            };

            var json    = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Whatever status the server returns, the body is read and parsed; a body that is not
            // JSON throws to the caller.
            var retVal  = await _http.PostAsync(ApiUrl, content);
            var body    = await retVal.Content.ReadAsStringAsync();

            // Case-insensitive matching lets camelCase response fields bind; a null result yields
            // not allowed with a default message.
            var result = JsonSerializer.Deserialize<LicenseResponse>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            return (
                result?.Allowed    ?? false,
                result?.Message    ?? "Inget svar från server.",
                result?.Version    ?? string.Empty
            );
        }

        // ---------------------------------------------------------------
        // Läser grace-filen. Null om den saknas eller inte kan läsas.
        // ---------------------------------------------------------------
        private static GraceState LoadState()
        {
            // Any read or parse failure returns null, the same as a missing file, so callers
            // cannot tell the two apart.
            if (!File.Exists(GraceFilePath)) return null;
            try
            {
                var json = File.ReadAllText(GraceFilePath);
                return JsonSerializer.Deserialize<GraceState>(json);
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Sant om dagens kalenderdatum redan registrerats som "lyckad
        // licenskontroll" i grace.json — i så fall kontaktas servern
        // inte igen förrän dygnet bytts
        // ---------------------------------------------------------------
        private static bool IsCheckedToday()
        {
            var state = LoadState();
            // Compares against the local date string, so the daily skip ends at local midnight.
            return state != null && state.LastCheckDate == Today();
        }

        private static void RecordSuccess(string serverVersion)
        {
            // Keeps the previous server version when the server sent none, and always carries
            // UpgradeNoticeShownFor over; the return value of Save is ignored.
            var existing = LoadState();
            Save(new GraceState
            {
                LastSuccessfulCheck   = DateTime.UtcNow,
                LastCheckDate         = Today(),
                ServerVersion         = !string.IsNullOrWhiteSpace(serverVersion)
                                            ? serverVersion
                                            : (existing?.ServerVersion ?? string.Empty),
                UpgradeNoticeShownFor = existing?.UpgradeNoticeShownFor ?? string.Empty
            });
        }

        // Skriver grace.json på ett crash-säkert sätt: skriv till temp-fil
        // först, byt in den atomärt mot riktiga filen.
        private static bool Save(GraceState state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GraceFilePath));
                var tempPath = GraceFilePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(state));
                // The overwriting move replaces the target in one step, so readers see either the
                // old or the new content; a leftover .tmp is overwritten on the next save.
                File.Move(tempPath, GraceFilePath, overwrite: true);
                return true;
            }
            catch
            {
                // Lokal skrivning misslyckades (ovanligt, ev. antivirus).
                return false;
            }
        }

        private static string Today()
        {
            // Local calendar date, while LastSuccessfulCheck is UTC elapsed time: the daily skip
            // and the grace clock use different clocks.
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        // ---------------------------------------------------------------
        // Avgör om grace period fortfarande gäller
        // Returnerar (onGrace, daysLeft, statusMessage)
        // ---------------------------------------------------------------
        private static (bool onGrace, int daysLeft, string message) EvaluateGrace()
        {
            // A missing file is treated as a first run and gets the full GraceDays.
            if (!File.Exists(GraceFilePath))
            {
                // Första gången – ge grace period
                return (true, GraceDays, GraceMessage(GraceDays));
            }

            var state = LoadState();
            // A file that exists but cannot be read gets only one day.
            if (state == null)
            {
                // Korrupt fil – ge grace period
                return (true, 1, GraceMessage(1));
            }

            double daysSince = (DateTime.UtcNow - state.LastSuccessfulCheck).TotalDays;
            // Partial days are truncated: 3.7 days since success gives 10 - 3 = 7 days left; 9.9
            // days gives 1; exactly 10 days gives 0 and grace ends.
            int daysLeft = GraceDays - (int)daysSince;

            if (daysLeft <= 0)
                return (false, 0, string.Empty);

            return (true, daysLeft, GraceMessage(daysLeft));
        }

        // ---------------------------------------------------------------
        // Meddelande som visas i AutoCAD vid grace-period
        // Avsiktligt enkelt – ingen teknisk felsökningsinformation
        // ---------------------------------------------------------------
        private static string GraceMessage(int daysLeft)
        {
            // The plural suffix is dropped only for exactly one day, giving "1 day" but "7 days".
            return $"[telvaRel] No server connection — offline mode " +
                   $"({daysLeft} day{(daysLeft == 1 ? "" : "s")} remaining of grace period).";
        }

        // ---------------------------------------------------------------
        // Namngiven semafor som serialiserar licenskontroll och skrivning
        // av grace.json mellan processer. Fås den inte inom tidsgränsen
        // fortsätter anroparen utan lås.
        // ---------------------------------------------------------------
        private sealed class CheckGate : IDisposable
        {
            /// <summary>
            /// Null when the gate was not obtained; Dispose then does nothing.
            /// </summary>
            private readonly Semaphore _semaphore;

            private CheckGate(Semaphore semaphore)
            {
                _semaphore = semaphore;
            }

            public static CheckGate Acquire()
            {
                // The Global name spans login sessions; if creating it fails, the per-session
                // Local name is tried, and if both fail the caller proceeds unlocked. A count of
                // one with a maximum of one makes it an exclusive lock across processes.
                var semaphore = Create(@"Global\nortaRex.LicenseCheck")
                             ?? Create(@"Local\nortaRex.LicenseCheck");
                // After the timeout the handle is dropped and the caller continues without the
                // lock rather than blocking.
                if (semaphore != null && !semaphore.WaitOne(GateTimeout))
                {
                    semaphore.Dispose();
                    semaphore = null;
                }
                return new CheckGate(semaphore);
            }

            private static Semaphore Create(string name)
            {
                try { return new Semaphore(1, 1, name); }
                catch { return null; }
            }

            public void Dispose()
            {
                if (_semaphore == null) return;
                // A failing Release is swallowed so the handle is still disposed.
                try { _semaphore.Release(); } catch { }
                _semaphore.Dispose();
            }
        }
    }
}
