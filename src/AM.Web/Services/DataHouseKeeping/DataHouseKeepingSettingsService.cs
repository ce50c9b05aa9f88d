/*
 * Maps house-keeping settings for raw report data in both directions between the web model
 * DataHouseKeepingSettings and the repository's DataHouseKeepingConfiguration. The read path loads
 * the stored configuration and copies four values. The write path builds a new configuration from
 * the model and saves it as a whole.
 */
using AM.Web.Models.Utilities;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Web.Services.DataHouseKeeping
{
    public class DataHouseKeepingSettingsService : IDataHouseKeepingSettingsService
    {
        public DataHouseKeepingSettings GetReportSumaryMaintenanceSettings()
        {
            DataHouseKeepingConfiguration dataHouseKeepingConfiguration = ApplicationContext.Current
                                                                                             .GetContext<IDataManagerContainer>()
                                                                                             .GetEnvironmentsRepository()
                                                                                             .GetDataHouseKeepingSettings();
            // The day counts change names between the types, from AmountOfDaysToKeep... to
            // DaysToKeep..., while the two running flags keep their names.
            return new DataHouseKeepingSettings {
                RawAppReportDataServiceIsRunning = dataHouseKeepingConfiguration.RawAppReportDataServiceIsRunning,
                DaysToKeepRawUserReportData = dataHouseKeepingConfiguration.AmountOfDaysToKeepRawUserReportData,
                DaysToKeepRawAppReportData = dataHouseKeepingConfiguration.AmountOfDaysToKeepRawAppReportData,
                RawUserReportDataServiceIsRunning = dataHouseKeepingConfiguration.RawUserReportDataServiceIsRunning
            };
        }

        public void SaveReportSumaryMaintenanceSettings(DataHouseKeepingSettings houseKeepingSettings)
        {
            // The new object carries only these four values, so any other property of the
            // configuration stays at its default in the object passed to the save.
            DataHouseKeepingConfiguration dataHouseKeepingConfiguration = new DataHouseKeepingConfiguration
            {
                RawAppReportDataServiceIsRunning = houseKeepingSettings.RawAppReportDataServiceIsRunning,
                AmountOfDaysToKeepRawUserReportData = houseKeepingSettings.DaysToKeepRawUserReportData,
                AmountOfDaysToKeepRawAppReportData = houseKeepingSettings.DaysToKeepRawAppReportData,
                RawUserReportDataServiceIsRunning = houseKeepingSettings.RawUserReportDataServiceIsRunning
            };

            ApplicationContext.Current
                                   .GetContext<IDataManagerContainer>()
                                   .GetEnvironmentsRepository()
                                   .SaveDataHouseKeepingSettings(dataHouseKeepingConfiguration);
        }
    }
}
