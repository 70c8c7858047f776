using System.Text.Json;

namespace telvaRel.Common
{
    /// <summary>
    /// Reads the suite's settings from the config file: config.json, a flat JSON object in the
    /// same per-user folder as grace.json and acc_token.json. A missing file or key gives the
    /// default.
    /// </summary>
    public static class ConfigurationHelper
    {
        private static readonly string ConfigFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "nortaRex", "config.json");

        public static string GetValue(string key, string defaultValue)
        {
            try
            {
                if (!File.Exists(ConfigFilePath)) return defaultValue;
                using var doc = JsonDocument.Parse(File.ReadAllText(ConfigFilePath));
                return doc.RootElement.TryGetProperty(key, out var value) ? value.ToString() : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static int GetIntValue(string key, int defaultValue)
        {
            return int.TryParse(GetValue(key, ""), out var value) ? value : defaultValue;
        }
    }
}
