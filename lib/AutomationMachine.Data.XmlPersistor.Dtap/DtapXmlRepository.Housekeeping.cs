/*
 * Adds the housekeeping and log file maintenance settings to the DTAP data. Reads go through Load
 * and fall back to a new default configuration when nothing is stored. Saves go through Change,
 * which reloads, sets and writes the whole file under its lock.
 */
namespace AutomationMachine.Data.XmlPersistor.Dtap
{
    public partial class DtapData
    {
        public DataHouseKeepingConfiguration DataHouseKeeping { get; set; }

        public LogFileMaintenanceConfiguration LogFileMaintenance { get; set; }
    }

    /// <summary>
    /// The housekeeping settings; until they are first saved, every clean-up is off.
    /// </summary>
    public partial class DtapXmlRepository
    {
        public DataHouseKeepingConfiguration GetDataHouseKeepingSettings()
        {
            // The default is not written back, so a new instance is returned on each read until a
            // save.
            return Load().DataHouseKeeping ?? new DataHouseKeepingConfiguration();
        }

        public void SaveDataHouseKeepingSettings(DataHouseKeepingConfiguration configuration)
        {
            Change(data => data.DataHouseKeeping = configuration);
        }

        public LogFileMaintenanceConfiguration GetLogFileMaintenanceSettings()
        {
            return Load().LogFileMaintenance ?? new LogFileMaintenanceConfiguration();
        }

        public void SaveLogFileMaintenanceSettings(LogFileMaintenanceConfiguration configuration)
        {
            Change(data => data.LogFileMaintenance = configuration);
        }
    }
}
