/*
 * Schedules daily deletion of raw user usage data. StartCleanup reads the housekeeping settings
 * and, if the raw-data service is enabled, starts a loop that waits a delay derived from the
 * 05:00:00 start time and then runs a clean-up every 24 hours until cancelled. Each run takes the
 * non-template environments and hands them, with the retention days, to a new
 * UserUsageReportCleaner. The retention days are read once per StartCleanup call, so a changed
 * setting only applies after StartCleanup is called again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Serilog;


using AM.Web.Models.Data;
using AM.Web.Models.Reporting.UsageReporting;
using AM.Web.Models.Utilities;
using AM.Web.Services.Data;
using AM.Web.Services.DataHouseKeeping;


namespace AM.Web.Services.Reporting
{
	public class UserUsageReportsMaintenanceService : IRawUserReportDataHouseKeepingService
	{
		private CancellationTokenSource _cancellationTokenSource;

		private string _taskStartTime = "05:00:00";
		private readonly int _maintenanceCycleInMilliseconds;

		private readonly IEnvironmentsService _envService;
		private readonly UsageReportingContext _useReportingContext;
		private readonly IDataHouseKeepingSettingsService _dataHouseKeepingSettingsService;

		private readonly DbContextOptions<UsageReportingContext> _usageReportingContextOptions;

		public UserUsageReportsMaintenanceService(
			IEnvironmentsService                  envService,
			IDataHouseKeepingSettingsService      dataHouseKeepingSettingsService,
			DbContextOptions<UsageReportingContext> usageReportingContextOptions)
		{
			_envService = envService;
			_dataHouseKeepingSettingsService = dataHouseKeepingSettingsService;
			_usageReportingContextOptions = usageReportingContextOptions;

			_maintenanceCycleInMilliseconds = (int)TimeSpan.FromDays(1).TotalMilliseconds;
		}

		public void StartCleanup()
		{
			// The old loop is cancelled even when the settings now disable the service, so calling
			// this with the service off stops the clean-up.
			StopPreviousTask();
			_cancellationTokenSource = new CancellationTokenSource();
			var token = _cancellationTokenSource.Token;

			var settings = _dataHouseKeepingSettingsService.GetReportSumaryMaintenanceSettings();
			var delay = _taskStartTime.ToScheduledTimeSpan();

			if (settings.RawUserReportDataServiceIsRunning)
			{
				Task.Run(() => ScheduleReportsCleanup(delay, settings.DaysToKeepRawUserReportData, token), token);

			}
		}

		private async Task ScheduleReportsCleanup(TimeSpan delay, int daysToKeepRawUserReportData, CancellationToken token)
		{
			await Task.Delay(delay, token);

			while (!token.IsCancellationRequested)
			{
				// The when filter lets exceptions raised after cancellation propagate and end the
				// task, instead of logging them.
				try
				{
					await StartCleanupJob(daysToKeepRawUserReportData, token);
				}
				catch (Exception e) when (!token.IsCancellationRequested)
				{
					// A run that fails (a database error) is tried again at the next cycle
					Log.Error(e, "Raw user report data clean-up failed");
				}

				// This returns early on cancellation, so the loop exits without another run.
				token.WaitHandle.WaitOne(_maintenanceCycleInMilliseconds);
			}
		}

		public async Task StartCleanupJob(int daysToKeepRawUserReportData, CancellationToken token)
		{
			// The filter is deferred, so it is evaluated when the cleaner enumerates the sequence:
			// once in Any and again in its foreach.
			var environments = _envService.GetAllEnvironments().Where(env => !env.IsTemplateEnvironment);

			// The token only prevents the work if it is cancelled before Task.Run starts it; the
			// deletion itself receives no token.
			await Task.Run(async () =>
			{
				var cleaner = new UserUsageReportCleaner(_usageReportingContextOptions);
				await cleaner.DeleteRawData(daysToKeepRawUserReportData, environments);
			}, token);
		}

		private void StopPreviousTask()
		{
			if (_cancellationTokenSource != null)
			{
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource.Dispose();
			}
		}
	}
}
