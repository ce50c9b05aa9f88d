/*
 * Deletes old raw application-usage rows, one environment at a time, but only rows that the
 * summary database has already covered. The constructor makes sure the raw database exists.
 * DeleteRawData returns early on a zero day count or an empty environment list, and otherwise runs
 * DeleteEntries on a worker thread. For each environment, DeleteEntries reads that environment's
 * last sync time from the summary database. It then removes rows older than both that sync time
 * and the keep date, and compacts the raw database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Reporting.AppUsage.Server.Types;
using AM.Reporting.Summary;
using AM.Web.Models.Data;
using AM.Web.Services.Reporting.AppUsage;
using AM.Web.Services.Reporting.Summary;
using Microsoft.EntityFrameworkCore;
using AutomationMachine.Data;

namespace AM.Web.Services.Reporting
{
    public class AppUsageReportCleaner
    {
        private const string FileName = @"ReportSummaries.db";
        private readonly string _summaryDatabasePath;
        private readonly string _rawDatabasePath;

        public AppUsageReportCleaner()
        {
            _summaryDatabasePath = DataFilePath.GetServersidePathToDb(FileName);
            _rawDatabasePath = DataFilePath.GetServersidePathToDb(ApplicationUsageServerRepository.DbFileName);
            // The raw schema is created here so that later queries against the raw database find
            // their tables.
            using var rawDatabase = new ApplicationUsageServerDbContext(_rawDatabasePath);
            rawDatabase.Database.EnsureCreated();
        }

        public async Task DeleteRawData(int amountOfDays, IEnumerable<EnvironmentModel> environments)
        {
            if (amountOfDays == 0)
                return;

            if (!environments.Any())
                return;

            var targetTime = DateTime.Now.Subtract(TimeSpan.FromDays(amountOfDays));
            // Task.Run moves the synchronous Entity Framework work off the caller's thread.
            await Task.Run(() => DeleteEntries(targetTime, environments));
        }

        private void DeleteEntries(DateTime date, IEnumerable<EnvironmentModel> environments)
        {
            var keepDate = date.ToLocalTime();

            foreach (var env in environments)
            {
                using var summaryDatabase = new SummaryDbContext(_summaryDatabasePath);

                // get target time after to check if there are summaries for these entries first
                var tenantTimestamp = summaryDatabase.ApplicationUsageSyncTimes.FirstOrDefault(t => t.TenantId == env.DtapId);
                // An environment with no recorded sync time has no summaries yet, so none of its
                // raw data is deleted.
                if (tenantTimestamp == null)
                    continue;

                using var serverDatabase = new ApplicationUsageServerDbContext(_rawDatabasePath);
                // Both bounds apply. With a 30-day keep window and a sync 10 days ago, rows older
                // than 30 days go. With a sync 40 days ago, only rows older than 40 days go.
                var applications = serverDatabase.Applications.Where(x =>
                        x.StartTime != null &&
                        x.StartTime < tenantTimestamp.SyncDateTime &&
                        x.StartTime < keepDate)
                    .Include(x => x.User)
                    .ThenInclude(x => x.Environment)
                    .ThenInclude(x => x.Dtap)
                    .Where(x => x.User.Environment.Dtap.Id == env.DtapId);

                serverDatabase.Applications.RemoveRange(applications);
                serverDatabase.SaveChanges();
                // VACUUM runs after SaveChanges so the space freed by the deleted rows is
                // reclaimed.
                serverDatabase.Database.ExecuteSqlRaw("vacuum");
            } 
        }
    }
}
