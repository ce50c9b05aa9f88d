/*
 * Log file cleanup settings: a running flag and the number of days to keep files.
 */
namespace AM.Web.Models.Utilities
{
    public class LogFileMaintenanceSettings
    {
        public bool ServiceIsRunning { get; set; }
        public int DaysToKeepLogFiles { get; set; }
    }
}
