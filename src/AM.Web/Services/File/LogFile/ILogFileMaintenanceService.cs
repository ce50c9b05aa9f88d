using AM.Web.Models.Utilities;

namespace AM.Web.Services.File.LogFile
{
    /// <summary>
    /// For retrieving and setting log file maintenance settings/instructions.
    /// </summary>
    public interface ILogFileMaintenanceService
    {
        /// <summary>
        /// Gets log file maintenance settings/instructions from the file or default values depending on if the file exists or not.
        /// </summary>
        /// <returns>LogFileMaintenanceSettings</returns>
        LogFileMaintenanceSettings GetLogFileMaintenanceSettings();

        /// <summary>
        /// Sets log file maintenance settings/instructions in the file .
        /// </summary>
        /// <param name="logFileMaintenanceInstruction">Log File Maintenance Settings/Instructions</param>
        /// <returns>LogFileMaintenanceSettings</returns>
        LogFileMaintenanceSettings SetLogFileMaintenanceSettings(LogFileMaintenanceSettings logFileMaintenanceInstruction);

        /// <summary>
        /// Starts Log File Maintenance that deletes log files older than some time interval based on the log file maintenance settings.
        /// </summary>
        void StartLogFileMaintenance();

    }
}
