/*
 * Builds the application-usage and user-usage summaries once after a delay derived from a fixed
 * start time, then again every 24 hours until cancelled. StartSummaryCreation cancels any earlier
 * loop before it starts a new one, so repeated calls replace the running loop.
 * StartSummaryReportJob can also be called on its own for a single run, and each run resolves its
 * services from a fresh scope.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AM.Reporting.Summary;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AM.Web.Services.Reporting.Summary
{
	public class SummaryReportMaintenanceService : ISummaryReportMaintenanceService
	{
		private CancellationTokenSource _cancellationTokenSource;

		private string _taskStartTime           = "01:05:00";
		private readonly int _maintenanceCycleInMilliseconds;

		private readonly IServiceScopeFactory _scopeFactory;
		
		private readonly ILogger<SummaryReportMaintenanceService> _logger;

		public SummaryReportMaintenanceService(
			IServiceScopeFactory scopeFactory,
			ILogger<SummaryReportMaintenanceService> logger)
		{
			// One day is 86,400,000 ms, which fits in an int.
			_maintenanceCycleInMilliseconds = (int)TimeSpan.FromDays(1).TotalMilliseconds;
			_scopeFactory = scopeFactory;
			_logger = logger;
		}
		
		public void StartSummaryCreation()
		{
			StopPreviousTask();
			_cancellationTokenSource = new CancellationTokenSource();
			var token = _cancellationTokenSource.Token;
		
			var delay = _taskStartTime.ToScheduledTimeSpan();
		
			// The task is not awaited, so nothing here observes its exceptions, including the
			// cancellation exception that Task.Delay throws.
			Task.Run(() => ScheduleSummaryReportTask(delay, token), token);
		}

		private async Task ScheduleSummaryReportTask(TimeSpan delay, CancellationToken token)
		{
			await Task.Delay(delay, token);

			while (!token.IsCancellationRequested)
			{
				await StartSummaryReportJob(token);
				// This blocks a pool thread for up to a day, but it returns early once the token
				// is cancelled, and the while check then ends the loop.
				token.WaitHandle.WaitOne(_maintenanceCycleInMilliseconds);
			}
		}

		public async Task StartSummaryReportJob(CancellationToken cancellationToken)
		{
			// The services hold scoped repositories: a scope of their own for each run.
			using var scope = _scopeFactory.CreateScope();
			var summaryReportService = scope.ServiceProvider.GetRequiredService<ISummaryReportService>();
			var userUsageSummaryReportService = scope.ServiceProvider.GetRequiredService<IUserUsageSummaryReportService>();
			// The two builds sit in separate try blocks, so a failure in the application summary
			// is logged and the user summary still runs.
			try
			{
				await summaryReportService.CreateApplicationUsageSummary();
			}
			catch (Exception e)
			{
				_logger.LogError(e.ToString());
			}

			try
			{
				await userUsageSummaryReportService.CreateUserUsageSummary();
			}
			catch (Exception e)
			{
				_logger.LogError(e.ToString());
			}
		}

		private void StopPreviousTask()
		{
			// The source is null on the first call; after that, cancelling signals the previous
			// loop's token.
			if (_cancellationTokenSource != null)
			{
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource.Dispose();
			}
		}
		
	}
}
