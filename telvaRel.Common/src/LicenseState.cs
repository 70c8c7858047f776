namespace telvaRel.Common
{
    /// <summary>
    /// The licence server's answer.
    /// </summary>
    public class LicenseResponse
    {
        public bool Allowed { get; set; }
        public string Message { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// What grace.json keeps between sessions.
    /// </summary>
    public class GraceState
    {
        public DateTime LastSuccessfulCheck { get; set; }
        public string LastCheckDate { get; set; }
        public string ServerVersion { get; set; }
        public string UpgradeNoticeShownFor { get; set; }
    }
}
