/*
 * Holds application-wide switches and values. The string settings start empty rather than null,
 * the flags start false, and the two integers start at zero when not set.
 */
namespace local_api.Configuration
{
    public class AppSettingsOptions
    {
        public bool EnableSync { get; set; }
        public bool EnableLogs { get; set; }
        public string LogsFolder { get; set; } = string.Empty;
        public bool DefaultData { get; set; }
        public bool DevelopMode { get; set; }
        /// <summary>
        /// Neither integer states a unit here, and an unset value stays zero.
        /// </summary>
        public int OnlineInterval { get; set; }
        public int RequestTimeout { get; set; }
        public bool SyncAllUsers { get; set; } = false;
        public bool SyncAllHistory { get; set; } = false;
        public bool EnableVideoRecording { get; set; } = false;
        public bool ShouldSyncNonCompletedTests { get; set; } = false;
        public string ApplicationUrl { get; set; } = string.Empty;
        public bool TurniketEnabled { get; set; } = false;
    }
}
