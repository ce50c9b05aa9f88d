/*
 * Running flags and retention periods in days for raw app and user report data.
 */
namespace AM.Web.Models.Utilities
{
    public class DataHouseKeepingSettings
    {
        public bool RawAppReportDataServiceIsRunning { get; set; }
        public bool RawUserReportDataServiceIsRunning { get; set; }
        public int DaysToKeepRawAppReportData { get; set; }
        public int DaysToKeepRawUserReportData { get; set; }
    }
}
