namespace AutomationMachine.Data
{
    /// <summary>
    /// How long the raw usage data is kept once summarised, and whether its clean-ups run (kept in the DTAP file).
    /// </summary>
    public class DataHouseKeepingConfiguration
    {
        public bool RawAppReportDataServiceIsRunning { get; set; }

        public bool RawUserReportDataServiceIsRunning { get; set; }

        public int AmountOfDaysToKeepRawAppReportData { get; set; }

        public int AmountOfDaysToKeepRawUserReportData { get; set; }
    }

    /// <summary>
    /// How long the computers' log files are kept, and whether their clean-up runs (kept in the DTAP file).
    /// </summary>
    public class LogFileMaintenanceConfiguration
    {
        public bool ServiceStarted { get; set; }

        public int AmountOfDaysToKeepFiles { get; set; }
    }
}
