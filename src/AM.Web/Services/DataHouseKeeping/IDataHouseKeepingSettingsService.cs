using AM.Web.Models.Utilities;

namespace AM.Web.Services.DataHouseKeeping
{
    /// <summary>
    /// For retrieving and setting report summary maintenance settings/instructions.
    /// </summary>
    public interface IDataHouseKeepingSettingsService
    {
        /// <summary>
        /// Gets report summary maintenance/housekeeping settings/instructions from the file or default values depending on if the file exists or not.
        /// </summary>
        /// <returns>HouseKeepingSettings</returns>
        DataHouseKeepingSettings GetReportSumaryMaintenanceSettings();

        /// <summary>
        /// Saves report summary maintenance/housekeeping settings/instructions from the file
        /// </summary>
        /// <param name="houseKeepingSettings">House Keeping Settings</param>
        void SaveReportSumaryMaintenanceSettings(DataHouseKeepingSettings houseKeepingSettings);
    }
}
