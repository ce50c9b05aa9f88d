/*
 * Translates the log maintenance settings between the web model and the data layer's
 * configuration, reading and saving them through the environments repository. ServiceIsRunning
 * maps to ServiceStarted, and DaysToKeepLogFiles maps to AmountOfDaysToKeepFiles.
 */
using AM.Web.Models.Utilities;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Web.Services.File.LogFile
{
    public class LogFileMaintenanceConfiguration
    {
        public LogFileMaintenanceSettings GetLogFileMaintenanceSettings()
        {
            // The repository is fetched on every call rather than held, so the class keeps no
            // state between calls.
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetEnvironmentsRepository();
            var logFileMaintenanceConfiguration = repository.GetLogFileMaintenanceSettings();
            return new LogFileMaintenanceSettings
            {
                ServiceIsRunning = logFileMaintenanceConfiguration.ServiceStarted,
                DaysToKeepLogFiles = logFileMaintenanceConfiguration.AmountOfDaysToKeepFiles
            };
        }

        public void SaveLogFileMaintenanceSettings(LogFileMaintenanceSettings logFileMaintenanceSettings)
        {
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetEnvironmentsRepository();
            // A new configuration object is built from just the two web fields. The fully
            // qualified name avoids a clash with this class's own name.
            AutomationMachine.Data.LogFileMaintenanceConfiguration configuration = new AutomationMachine.Data.LogFileMaintenanceConfiguration
            {
                ServiceStarted = logFileMaintenanceSettings.ServiceIsRunning,
                AmountOfDaysToKeepFiles = logFileMaintenanceSettings.DaysToKeepLogFiles
            };
            repository.SaveLogFileMaintenanceSettings(configuration);
        }
    }
}
