namespace Nop.Plugin.Misc.ReportBuilder
{
    /// <summary>
    /// Shared licensing constants; several are stored or signed values, so changing them affects
    /// existing keys, verdicts and saved settings.
    /// </summary>
    public static class ReportBuilderLicenseDefaults
    {
        /// <summary>Prefix every signed Report Builder license key must carry.</summary>
        public const string LicensePrefix = "LSIG1";

        /// <summary>Product id this plugin accepts — a key signed for another product is rejected.</summary>
        public const string ProductSystemName = "Misc.ReportBuilder";

        /// <summary>Days the build keeps working after a signed key's expiry.</summary>
        public const int GracePeriodDays = 14;

        /// <summary>Saved-report cap while the grace window is open.</summary>
        public const int TrialMaxSavedReports = 1;

        /// <summary>NopCommerce memory-cache key for the resolved status.</summary>
        public const string LicenseStatusCacheKey = "Nop.plugin.misc.reportbuilder.license.status";

        /// <summary>Schema prefix of a server-signed online validation response.</summary>
        public const string ValidationResponsePrefix = "LSVR1";

        /// <summary>Schema prefix of an outbound online validation request.</summary>
        public const string ValidationRequestSchema = "LSVQ1";

        /// <summary>License Server validate endpoint.</summary>
        public const string LicenseServerValidateUrl = "https://licenses.example/Plugins/LicenseServer/Validate";

        /// <summary>A signed online verdict may overrule the local key only while it is at most this old.</summary>
        public const int OnlineValidationWindowDays = 7;

        /// <summary>Re-send once the last response is older than this (plus per-store jitter).</summary>
        public const int OnlineValidationRefreshHours = 24;

        /// <summary>A signed NotFound verdict may overrule the local key only while its first
        /// observation is at most this old.</summary>
        public const int OnlineNotFoundPersistenceDays = 14;

        /// <summary>Hard timeout for the single outbound validation attempt.</summary>
        public const int OnlineValidationTimeoutSeconds = 8;

        /// <summary>Dedicated named HttpClient for the license heartbeat.</summary>
        public const string HeartbeatHttpClientName = "report-builder-license-heartbeat";

        /// <summary>Schedule-task name.</summary>
        public const string HeartbeatTaskName = "Report Builder license validation";

        /// <summary>Schedule-task type (namespace.class, assembly).</summary>
        public const string HeartbeatTaskType = "Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.ReportBuilder";

        /// <summary>Heartbeat cadence: every 6 hours (= refresh interval 24 / 4).</summary>
        public const int HeartbeatTaskPeriodSeconds = 21600;

        /// <summary>Shown next to the License key box.</summary>
        public const string DefaultPurchaseUrl = "https://licenses.example";

        /// <summary>
        /// Test P-256 public SubjectPublicKeyInfo, base64. Used only when no
        /// build-injected public key is present.
        /// </summary>
        private const string TestPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9RbgAvxG76wVVbiae1U8tmm5bv7qLLROLNt2lSWLnKIg1xqIA4acaYmv1Qz0vKJYYK4C+YPalwI5dFMcx8l0iw==";

        /// <summary>Whether license enforcement and online validation are active.</summary>
        public static bool EnforcementOn => true;

        /// <summary>
        /// The verification public key the plugin uses: the build-injected key when
        /// present, otherwise the test key.
        /// </summary>
        public static string EmbeddedPublicKeyBase64
        {
            // Falls back to the test key only when the injected value is null or empty.
            get
            {
                var injected = BuildInjectedPublicKeyBase64;
                return string.IsNullOrEmpty(injected) ? TestPublicKeyBase64 : injected;
            }
        }

        /// <summary>
        /// Filled in through a ref parameter so the build can supply the key by replacing this
        /// method's body.
        /// </summary>
        private static void GetBuildInjectedPublicKey(ref string value)
        {
            value = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYm9v/k6ouGramtJmO1migX/qe0pl52iPTLOXgjWHQOliIxa0ZAtsqXOKOTMdrGAd90LTR+JBBcWgo1esvF6G8Q==";
        }

        /// <summary>
        /// The public key injected at build time.
        /// </summary>
        private static string BuildInjectedPublicKeyBase64
        {
            get
            {
                string value = null;
                GetBuildInjectedPublicKey(ref value);
                return value;
            }
        }
    }
}
