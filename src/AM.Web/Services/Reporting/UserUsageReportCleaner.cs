/*
 * Deletes raw usage sessions older than a retention window, but only for environments whose
 * user-usage summary already has a row dated on or after the cutoff day. After that it compacts
 * the raw database with VACUUM. DeleteRawData checks its inputs and computes the cutoff, and
 * DeleteEntries does the per-environment deletions on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AM.Web.Services.Reporting.Summary;
using Microsoft.EntityFrameworkCore;
using AM.Web.Models.Data;
using AM.Web.Models.Reporting.UsageReporting;

using AM.Reporting.Summary;
using AutomationMachine.Data;


namespace AM.Web.Services.Reporting
{
	public class UserUsageReportCleaner
	{
		private readonly DbContextOptions<UsageReportingContext> _usageReportingContextOptions;

		private const string FileName = "ReportSummaries.db";
		private readonly string _summaryDatabasePath;

		private const string ShortDateString = "yyyy-MM-dd";

		public UserUsageReportCleaner(DbContextOptions<UsageReportingContext> usageReportingContextOptions)
		{
			_usageReportingContextOptions = usageReportingContextOptions;
			_summaryDatabasePath = DataFilePath.GetServersidePathToDb(FileName);
		}

		public async Task DeleteRawData(int amountOfDays, IEnumerable<EnvironmentModel> amEnvironments)
		{
			// Zero days deletes nothing and skips the vacuum; a negative value would put the
			// cutoff in the future.
			if (amountOfDays == 0)
			{
				return;
			}

			if (!amEnvironments.Any())
			{
				return;
			}

			// For example, 30 days gives a cutoff 30 days before the current local time.
			var targetTime = DateTime.Now.Subtract(TimeSpan.FromDays(amountOfDays));
			await Task.Run(() => DeleteEntries(targetTime, amEnvironments));
		}

		private void DeleteEntries(DateTime date, IEnumerable<EnvironmentModel> environments)
		{
			foreach (var env in environments)
			{
				using var summaryContext = new SummaryDbContext(_summaryDatabasePath);
				var syncDate = date.ToLocalTime();
				var syncDateFmt = date.ToLocalTime().ToString(ShortDateString);
				// Dates are compared as yyyy-MM-dd strings, which sort the same way as dates. So
				// this holds the environment's id only if a summary exists on or after the cutoff
				// day; otherwise it is empty and no sessions match.
				var processed = summaryContext.UserUsageSummary.Where(us => us.EnvironmentId == env.Id && us.Date != null && us.Date.CompareTo(syncDateFmt) >= 0).Select(e => e.EnvironmentId).Distinct().ToArray();
				
				using var ctx = new UsageReportingContext(_usageReportingContextOptions);

				// This selects sessions that logged on before the cutoff, compared as ticks, on
				// computers belonging to an environment that has been summarised.
				var deleteRange = ctx.Sessions
					.Include(p => p.User)
					.Include(p => p.Computer)
					.Where(s => s.LogonTimestamp < syncDate.Ticks && processed.Contains(s.Computer.EnvironmentId));
				
				ctx.Sessions.RemoveRange(deleteRange);
				ctx.SaveChanges();
			}

			using var context = new UsageReportingContext(_usageReportingContextOptions);
			// This runs once, after all environments are done, to reclaim the space freed by the
			// deletions.
			context.Database.ExecuteSqlRaw("vacuum");
		}
	}
}
