/*
 * Reads and saves the DTAP repository's raw usage data retention settings and its computer log
 * file clean-up settings.
 */
namespace AutomationMachine.Data.Domain.Persistence
{
    public partial interface IAmDtapRepository
    {
        DataHouseKeepingConfiguration GetDataHouseKeepingSettings();

        void SaveDataHouseKeepingSettings(DataHouseKeepingConfiguration configuration);

        LogFileMaintenanceConfiguration GetLogFileMaintenanceSettings();

        void SaveLogFileMaintenanceSettings(LogFileMaintenanceConfiguration configuration);
    }
}
