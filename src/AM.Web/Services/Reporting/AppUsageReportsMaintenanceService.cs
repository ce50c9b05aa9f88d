/*
 * Runs the raw application-usage cleanup as a daily background loop. StartCleanup cancels any loop
 * still held by this instance and reads the housekeeping settings. If raw data cleanup is enabled,
 * it starts ScheduleReportsCleanup with a new token. That loop waits until the scheduled start
 * time and then calls StartCleanupJob once per cycle, until the token is canceled. StartCleanupJob
 * collects the non-template environments and hands them to a fresh AppUsageReportCleaner with the
 * configured day count.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AM.Web.Models.Data;
using AM.Web.Services.Data;
using AM.Web.Services.DataHouseKeeping;
using Serilog;

namespace AM.Web.Services.Reporting
{
    public class AppUsageReportsMaintenanceService : IRawAppReportDataHouseKeepingService
    {
        private readonly int _maintenanceCycleInMilliseconds;
        private readonly IEnvironmentsService _envService;
        private readonly IDataHouseKeepingSettingsService _dataHouseKeepingSettingsService;
        /// <summary>
        /// Daily start time; ToScheduledTimeSpan turns it into the delay before the first run.
        /// </summary>
        private string _taskStartTime = "4:00:00";

        private CancellationTokenSource _cancellationTokenSource;

        public AppUsageReportsMaintenanceService(IEnvironmentsService envService, IDataHouseKeepingSettingsService dataHouseKeepingSettingsService)
        {
            _envService = envService;
            // One day is 86,400,000 ms, which fits in an int for WaitOne.
            _maintenanceCycleInMilliseconds = (int)TimeSpan.FromDays(1).TotalMilliseconds;
            _dataHouseKeepingSettingsService = dataHouseKeepingSettingsService;
        }

        public void StartCleanup()
        {
            // The old token is canceled and disposed before a new one is made, so the previous
            // loop stops before this call decides whether to start another.
            StopPreviousTask();

            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSource.Token;

            var settings = _dataHouseKeepingSettingsService.GetReportSumaryMaintenanceSettings();

            var delay = _taskStartTime.ToScheduledTimeSpan();

            // When cleanup is disabled, the old loop has still been canceled, so no cleanup runs
            // until StartCleanup is called again with it enabled.
            if (settings.RawAppReportDataServiceIsRunning)
            {
                Task.Run(() => ScheduleReportsCleanup(delay, settings.DaysToKeepRawAppReportData, token), token);
            }
        }

        private async Task ScheduleReportsCleanup(TimeSpan delay, int daysToKeepRawAppReportData, CancellationToken token)
        {
            // A token canceled during this delay makes Task.Delay throw, which ends the task
            // before the first run.
            await Task.Delay(delay, token);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    await StartCleanupJob(daysToKeepRawAppReportData, token);
                }
                catch (Exception e) when (!token.IsCancellationRequested)
                {
                    // A run that fails (a database error) is tried again at the next cycle
                    Log.Error(e, "Raw application report data clean-up failed");
                }

                if (token.IsCancellationRequested)
                    break;
                // The token's wait handle is signaled on cancellation, so this wait ends early and
                // the loop condition exits.
                token.WaitHandle.WaitOne(_maintenanceCycleInMilliseconds);
            }
        }

        public async Task StartCleanupJob(int daysToKeepRawAppReportData, CancellationToken token)
        {
            // The Where is deferred and is only evaluated inside the cleaner when it enumerates
            // the environments.
            var environments = _envService.GetAllEnvironments().Where(env => !env.IsTemplateEnvironment);

            await Task.Run(async () =>
            {
                // A new cleaner per run also re-runs its EnsureCreated on the raw database.
                var cleaner = new AppUsageReportCleaner();
                await cleaner.DeleteRawData(daysToKeepRawAppReportData, environments);
            }, token);
        }

        private void StopPreviousTask()
        {
            if (_cancellationTokenSource == null) return;

            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }
    }
}
