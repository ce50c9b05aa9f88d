/*
 * Carries retention periods in days for raw app data, raw user data and log files, plus a running
 * flag for each.
 */
namespace AM.Web.Models.DataHouseKeeping {
  public class SaveHouseKeepingSettingsRequest {
    public int DaysToKeepRawAppReportData { get; set; }
    public int DaysToKeepRawUserReportData { get; set; }
    public int DaysToKeepLogFiles { get; set; }
    public bool LogFilesMaintenenseServiceIsRunning { get; set; }
    public bool RawAppDataServiceIsRunning { get; set; }
    public bool RawUserDataServiceIsRunning { get; set; }
  }
}
