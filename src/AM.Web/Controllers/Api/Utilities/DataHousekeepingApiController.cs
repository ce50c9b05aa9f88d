/*
 * Reads and saves housekeeping settings for log files and for raw app and user report data. These
 * settings are split across two services: log-file maintenance and data-housekeeping settings. The
 * GET merges both into one flat JSON object. The POST validates the body, writes the log-file
 * settings, then the report-data settings, and then starts both raw-data cleanups. It echoes the
 * saved state back using the same property names as the GET.
 */
using AM.Web.Models.DataHouseKeeping;
using AM.Web.Models.Utilities;
using AM.Web.Services.DataHouseKeeping;
using AM.Web.Services.File.LogFile;
using AM.Web.Services.Reporting;
using AutomationMachine.Data.BusinessObjects.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api.Utilities
{
    [Authorize]
    [Route("api/datahousekeeping")]
    public class DataHousekeepingApiController : Controller
    {
        /// <summary>
        /// Holds the days to keep log files and the log-file service's running flag, both read and
        /// written by the two actions.
        /// </summary>
        private readonly ILogFileMaintenanceService _logFileMaintenanceService;
        private readonly IDataHouseKeepingSettingsService _dataHouseKeepingSettingsService;
        /// <summary>
        /// The two raw-data cleanup services are used only by the POST, to start a cleanup after
        /// saving.
        /// </summary>
        private readonly IRawAppReportDataHouseKeepingService _rawAppReportDataHouseKeepingService;
        private readonly IRawUserReportDataHouseKeepingService _rawUserReportDataHouseKeepingService;

        public DataHousekeepingApiController(ILogFileMaintenanceService logFileMaintenanceService, IDataHouseKeepingSettingsService dataHouseKeepingSettingsService,
            IRawAppReportDataHouseKeepingService rawAppReportDataHouseKeepingService, IRawUserReportDataHouseKeepingService rawUserReportDataHouseKeepingService)
        {
            _logFileMaintenanceService = logFileMaintenanceService;
            _dataHouseKeepingSettingsService = dataHouseKeepingSettingsService;
            _rawAppReportDataHouseKeepingService = rawAppReportDataHouseKeepingService;
            _rawUserReportDataHouseKeepingService = rawUserReportDataHouseKeepingService;
        }

        [HttpGet]
        public IActionResult GetLogFileHousekeepingSettings()
        {
            // The two reads are independent, and each settings object supplies three of the six
            // response fields.
            var logFileSettings = _logFileMaintenanceService.GetLogFileMaintenanceSettings();
            var reportSumaryMaintenanceSettings = _dataHouseKeepingSettingsService.GetReportSumaryMaintenanceSettings();
            
            return new JsonResult(new
            {
                daysToKeepRawAppReportData = reportSumaryMaintenanceSettings.DaysToKeepRawAppReportData,
                daysToKeepRawUserReportData = reportSumaryMaintenanceSettings.DaysToKeepRawUserReportData,
                daysToKeepLogFiles = logFileSettings.DaysToKeepLogFiles,
                logFilesMaintenenseServiceIsRunning = logFileSettings.ServiceIsRunning,
                rawAppDataServiceIsRunning = reportSumaryMaintenanceSettings.RawAppReportDataServiceIsRunning,
                rawUserDataServiceIsRunning = reportSumaryMaintenanceSettings.RawUserReportDataServiceIsRunning
            });
        }

        [HttpPost]
        public IActionResult SetLogFileHousekeepingSettings([FromBody] SaveHouseKeepingSettingsRequest request)
        {
            // A null body, such as one the model binder could not read, gets a 400 rather than an
            // exception.
            if (request == null)
                return BadRequest("Error occured while reading settings.");

            // Only negative day counts are rejected, so zero passes. All three checks run before
            // the first write, so a failing check saves nothing. For example,
            // DaysToKeepRawUserReportData = -1 throws only after the other two checks have passed.
            if (request.DaysToKeepLogFiles < 0)
                throw new InvalidArgumentException("Days to keep log files can not be a negative number.");

            if (request.DaysToKeepRawAppReportData < 0)
                throw new InvalidArgumentException("Days to keep raw app report data can not be a negative number.");

            if (request.DaysToKeepRawUserReportData < 0)
                throw new InvalidArgumentException("Days to keep raw user report data can not be a negative number.");

            var logFileMaintenanceSettings = new LogFileMaintenanceSettings
            {
                DaysToKeepLogFiles = request.DaysToKeepLogFiles,
                ServiceIsRunning = request.LogFilesMaintenenseServiceIsRunning
            };

            // The returned settings replace the local copy, so the response shows what the service
            // returned for log files rather than what was sent.
            logFileMaintenanceSettings = _logFileMaintenanceService.SetLogFileMaintenanceSettings(logFileMaintenanceSettings);
            
            var dataHouseKeepingSettings = new DataHouseKeepingSettings
            {
                DaysToKeepRawAppReportData = request.DaysToKeepRawAppReportData,
                DaysToKeepRawUserReportData = request.DaysToKeepRawUserReportData,
                RawAppReportDataServiceIsRunning = request.RawAppDataServiceIsRunning,
                RawUserReportDataServiceIsRunning = request.RawUserDataServiceIsRunning
            };

            // This save's result is not used, so the four report-data fields in the response echo
            // the request values.
            _dataHouseKeepingSettingsService.SaveReportSumaryMaintenanceSettings(dataHouseKeepingSettings);
            // The raw-data clean-ups read their settings when they start.
            _rawAppReportDataHouseKeepingService.StartCleanup();
            _rawUserReportDataHouseKeepingService.StartCleanup();

            // Property names match those of the GET response, so both replies have one shape.
            return new JsonResult(new
            {
                logFilesMaintenenseServiceIsRunning = logFileMaintenanceSettings.ServiceIsRunning,
                rawAppDataServiceIsRunning = dataHouseKeepingSettings.RawAppReportDataServiceIsRunning,
                rawUserDataServiceIsRunning = dataHouseKeepingSettings.RawUserReportDataServiceIsRunning,
                daysToKeepLogFiles = logFileMaintenanceSettings.DaysToKeepLogFiles,
                daysToKeepRawAppReportData = dataHouseKeepingSettings.DaysToKeepRawAppReportData,
                daysToKeepRawUserReportData = dataHouseKeepingSettings.DaysToKeepRawUserReportData
            });
        }
    }
}
