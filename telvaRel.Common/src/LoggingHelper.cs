/*
 * Counts command uses per local day in a JSON file under roaming application data and uploads
 * finished days to a web endpoint. Track loads, increments and saves the log, first parking an
 * earlier day's counts in a per-date pending file. FlushIfNewDayAsync runs once per process, posts
 * the pending files and then a stale current log, and deletes what the server accepted. A
 * per-instance lock guards the current file but is not held while a network send is awaited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace telvaRel.Common
{
    internal class DailyLog
    {
        public string Date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        public Dictionary<string, int> Counts { get; set; } = new();
    }

    public class LoggingHelper
    {
        private const string ApiWebUrl = "https://commandlog.example";
        private const string ApiCommandPHP = "plugin/commandlog.php";
        private const string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Built once from the configured base or the default; trimming trailing slashes means a
        /// base ending in '/' still gives one slash before the script path.
        /// </summary>
        private static readonly string ApiUrl = ConfigurationHelper.GetValue("CommandLog_ApiWebUrl", ApiWebUrl).TrimEnd('/') + "/" + ApiCommandPHP;
        /// <summary>
        /// Process-wide gate for FlushIfNewDayAsync: it is 0 until the first call swaps it to 1,
        /// and nothing resets it.
        /// </summary>
        private static int _flushedThisSession = 0;
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        private readonly string _logPath;
        private readonly object _lock = new object();

        public LoggingHelper()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "nortaRex");
            Directory.CreateDirectory(folder);
            _logPath = Path.Combine(folder, "DailyCommandLog.json");
        }

        /// <summary>
        /// Example: the file holds yesterday with {LINE:3}; Track("LINE") parks {LINE:3} in
        /// yesterday's pending file and saves today's log as {LINE:1}. Save has no try, so a write
        /// error reaches the caller.
        /// </summary>
        public void Track(string command)
        {
            lock (_lock)
            {
                var log = Load();
                if (log.Date != Today())
                {
                    if (log.Counts.Count > 0) ParkPending(log);
                    log = new DailyLog();
                }
                if (!log.Counts.ContainsKey(command)) log.Counts[command] = 0;
                log.Counts[command]++;
                Save(log);
            }
        }

        public async Task FlushIfNewDayAsync(string username, string domain)
        {
            // The flag is set before any work, so a failed upload is not retried until the next
            // process.
            if (Interlocked.CompareExchange(ref _flushedThisSession, 1, 0) != 0)
            {
                return;
            }

            // Empty or unreadable pending files are removed; files whose send fails stay for a
            // later run.
            foreach (string pendingPath in ListPending())
            {
                var pending = LoadFrom(pendingPath);
                if (pending == null || pending.Counts.Count == 0)
                {
                    TryDelete(pendingPath);
                }
                else if (await SendAsync(pending, username, domain))
                {
                    TryDelete(pendingPath);
                }
            }

            DailyLog log;
            lock (_lock)
            {
                log = Load();
            }

            // Today's log is left for Track to keep adding to; only an earlier day is sent.
            if (log.Counts.Count == 0) return;
            if (log.Date == Today()) return;

            if (await SendAsync(log, username, domain))
            {
                // If the file still holds the sent day, it is reset to an empty log for today.
                lock (_lock)
                {
                    // A command tracked during the send has parked the sent counts and begun a new log: drop the parked copy.
                    if (Load().Date == log.Date) Save(new DailyLog());
                    else TryDelete(Path.Combine(Path.GetDirectoryName(_logPath), "DailyCommandLog." + log.Date + ".pending.json"));
                }
            }
        }

        /// <summary>
        /// Posts apiKey, username, domain, date and counts as JSON; a non-success status or any
        /// exception yields false, so callers keep the data.
        /// </summary>
        private async Task<bool> SendAsync(DailyLog log, string username, string domain)
        {
            try
            {
                var payload = new
                {
                    apiKey = ApiKey,
                    username,
                    domain,
                    date = log.Date,
                    counts = log.Counts
                };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(ApiUrl, content);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing or unparseable file gives a fresh log for today, so a corrupt file's counts
        /// are replaced at the next Save.
        /// </summary>
        private DailyLog Load() => LoadFrom(_logPath) ?? new DailyLog();

        private static DailyLog LoadFrom(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                return JsonSerializer.Deserialize<DailyLog>(File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Merges with any pending file already parked for the same date: pending {LINE:2} plus log
        /// {LINE:3, ARC:1} writes {LINE:5, ARC:1}. Errors are swallowed, and Track still starts the
        /// new log.
        /// </summary>
        private void ParkPending(DailyLog log)
        {
            try
            {
                string pendingPath = Path.Combine(
                    Path.GetDirectoryName(_logPath),
                    "DailyCommandLog." + log.Date + ".pending.json");
                var existing = LoadFrom(pendingPath);
                if (existing != null)
                {
                    foreach (var pair in existing.Counts)
                    {
                        log.Counts.TryGetValue(pair.Key, out int current);
                        log.Counts[pair.Key] = current + pair.Value;
                    }
                }
                File.WriteAllText(pendingPath, JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        private string[] ListPending()
        {
            try
            {
                return Directory.GetFiles(Path.GetDirectoryName(_logPath), "DailyCommandLog.*.pending.json");
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        private void Save(DailyLog log) =>
            File.WriteAllText(_logPath, JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true }));

        private static string Today() => DateTime.Now.ToString("yyyy-MM-dd");
    }
}
