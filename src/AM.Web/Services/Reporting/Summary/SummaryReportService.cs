/*
 * Builds daily per-tenant summaries of application usage in a local summary database and serves
 * queries over them. The all-tenant run finds each tenant's start day (the day after its last
 * sync, or the repository's first usage date) and walks whole days up to today's local midnight.
 * For each day it deletes any existing rows, fetches raw usages, groups them by environment and
 * process, saves the rows in batches and stores the day as the tenant's sync point. A shared
 * `_taskCancelled` flag, set by `CancelSummaryCreationTask`, is checked between tenants, days and
 * saved records. Each operation opens its own `SummaryDbContext` on the path resolved once in the
 * constructor.
 */
using AM.Data.Dto;
using AM.Reporting.AppUsage.Server.Types;
using AM.Reporting.Summary;
using AutomationMachine.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AM.Web.Services.Reporting.Summary
{
    public class SummaryReportService : ISummaryReportService
    {
        private const string FileName = "ReportSummaries.db";
        private readonly string _summaryDatabasePath;
        private readonly IApplicationUsageServerRepository _applicationUsageServerRepository;
        private readonly IDtoService _dtoService;
        private const string SummaryDateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Cancellation flag. Only the all-tenant overload of `CreateApplicationUsageSummary`
        /// resets it to false; the per-tenant overload only reads it.
        /// </summary>
        private bool _taskCancelled;

        public SummaryReportService(
            IApplicationUsageServerRepository applicationUsageServerRepository,
            IDtoService dtoService)
        {
            _applicationUsageServerRepository = applicationUsageServerRepository;
            _dtoService = dtoService;

            _summaryDatabasePath = DataFilePath.GetServersidePathToDb(FileName);
        }

        public async Task CreateApplicationUsageSummary()
        {
            _taskCancelled = false;

            var tenants = _dtoService.GetDtapChains().Select(t => t.Id);
            // End of the range is the start of today in local time, converted to UTC. The day loop
            // stops before it, so the current, partial day is never summarized.
            var endDate = DateTime.Now.Date.ToUniversalTime();

            foreach (var tenantId in tenants)
            {
                var startDate = await GetStartDate(tenantId);
                // `MinValue` means the tenant has no sync record and the repository reported no
                // first usage, so the tenant is skipped.
                if (startDate != DateTime.MinValue)
                {
                    await CreateApplicationUsageSummary(tenantId, startDate, endDate);
                }

                // Checked after each tenant, so a cancel skips all remaining tenants.
                if (_taskCancelled)
                    return;
            }
        }

        /// <summary>
        /// Resumes one day after the tenant's stored sync date. Without a record it falls back to
        /// `GetFirstUsageDate`, which is called with no tenant argument.
        /// </summary>
        private async Task<DateTime> GetStartDate(Guid tenantId)
        {
            using var context = new SummaryDbContext(_summaryDatabasePath);

            var lastRecord = context.ApplicationUsageSyncTimes.FirstOrDefault(t => t.TenantId == tenantId.ToString());

            //get first use
            var dateTimeStart = lastRecord?.SyncDateTime.AddDays(1).ToUniversalTime() ?? DateTime.MinValue;
            if (dateTimeStart == DateTime.MinValue)
            {
                dateTimeStart = await Task.Run(() => _applicationUsageServerRepository.GetFirstUsageDate());
            }

            // The `MinValue` sentinel is returned without conversion so the caller's equality
            // check against `DateTime.MinValue` matches.
            return dateTimeStart != DateTime.MinValue ? dateTimeStart.ToUniversalTime() : DateTime.MinValue;
        }

        /// <summary>
        /// Processes the half-open day range [date, date + 1) for each step. Example: a start three
        /// days before `endDate` gives three iterations. The timestamp is written only for days
        /// that had usages.
        /// </summary>
        public async Task CreateApplicationUsageSummary(Guid tenantId, DateTime startDate, DateTime endDate)
        {
            var date = startDate;
            while (date < endDate)
            {
                //delete record at this date if exists
                await DeleteSummaryRecords(tenantId, date.ToLocalTime().Date);

                var nextDay = date.AddDays(1);

                var usages = await Task.Run(() => _applicationUsageServerRepository.GetUsages(tenantId.ToString(), date, nextDay));
                if (usages.Count > 0)
                {
                    var summaryRecords = await Task.Run(() => ToSummaryReportModel(usages, date, tenantId.ToString()));
                    await SaveApplicationUsageSummary(summaryRecords);

                    await SaveTimestamp(tenantId, date);
                }

                if (_taskCancelled)
                    return;

                date = date.AddDays(1);
            }
        }

        /// <summary>
        /// Produces one row per (EnvironmentId, ProcessName) pair. Example: three usages of one
        /// process in one environment by users A, A and B give NumberOfUses 3 and UserIds "A;B".
        /// ApplicationPath comes from the first usage in the group.
        /// </summary>
        private List<ApplicationUsageSummaryDbModel> ToSummaryReportModel(List<AM.Reporting.AppUsage.Types.Common.AppUsageModel> dtapUsages, DateTime date, string tenantId)
        {
            var summaryRecords = new List<ApplicationUsageSummaryDbModel>();

            var createGroups = dtapUsages.GroupBy(u => new { u.EnvironmentId, u.ProcessName }).ToList();
            foreach (var group in createGroups)
            {
                string environmentId = group.Key.EnvironmentId;
                string processName = group.Key.ProcessName;

                var summaryUsages = dtapUsages.Where(u => u.ProcessName == processName && u.EnvironmentId == environmentId).ToList();

                string userIds = string.Join(";", summaryUsages.DistinctBy(u => u.UserId).Select(u => u.UserId));

                int numberOfUses = summaryUsages.Count;

                var firstUsage = summaryUsages.FirstOrDefault();

                // Stored as a local yyyy-MM-dd string. `DeleteSummaryRecords` and the SQL
                // `date(Date)` filter rely on this format.
                var stringDate = date.ToLocalTime().Date.ToString(SummaryDateFormat);

                if (firstUsage != null)
                {
                    var summaryRecord = new ApplicationUsageSummaryDbModel
                    {
                        ApplicationName = processName,
                        ApplicationPath = firstUsage.ProcessPath,
                        NumberOfUses = numberOfUses,
                        UserIds = userIds,
                        Date = stringDate,
                        TenantId = tenantId,
                        EnvironmentId = environmentId
                    };
                    summaryRecords.Add(summaryRecord);
                }
            }


            return summaryRecords;
        }

        /// <summary>
        /// Saves every 10 added records and then replaces the context, so no single context tracks
        /// more than 10 entities. Example: 23 records are saved at 10, at 20, then the last 3 by
        /// the final save. On cancel, the loop breaks and the records added so far are still saved.
        /// </summary>
        private async Task SaveApplicationUsageSummary(List<ApplicationUsageSummaryDbModel> summaryRecords)
        {
            var context = new SummaryDbContext(_summaryDatabasePath);
            try
            {
                var count = 0;
                foreach (var item in summaryRecords)
                {
                    context.ApplicationUsageSummary.Add(item);
                    count++;

                    if (count % 10 == 0)
                    {
                        await context.SaveChangesAsync();
                        context.Dispose();
                        context = new SummaryDbContext(_summaryDatabasePath);
                    }

                    if (_taskCancelled)
                        break;
                }

                await context.SaveChangesAsync();
            }
            finally
            {
                // Disposes whichever context is current at that point, including one created after
                // a batch.
                context.Dispose();
            }
        }

        /// <summary>
        /// Keeps one sync row per tenant, inserting it the first time and overwriting `SyncDate`
        /// afterwards.
        /// </summary>
        private async Task SaveTimestamp(Guid tenantId, DateTime date)
        {
            using var context = new SummaryDbContext(_summaryDatabasePath);

            var item = context.ApplicationUsageSyncTimes.FirstOrDefault(t => t.TenantId == tenantId.ToString());
            string dateString = date.ToLocalTime().ToString(SummaryDateFormat);
            if (item == null)
            {
                var syncTime = new ApplicationUsageSyncTimeDbModel()
                {
                    TenantId = tenantId.ToString(),
                    SyncDate = dateString
                };
                context.ApplicationUsageSyncTimes.Add(syncTime);
            }
            else
            {
                item.SyncDate = dateString;
            }

            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Runs a raw `min()` query per environment on the context's connection and returns the
        /// smallest parsed date. Returns null when the list is empty or no environment has rows.
        /// </summary>
        public DateTime? GetFirstUsageDate(IEnumerable<string> environmentIds)
        {
            var dates = new List<DateTime>();
            using var context = new SummaryDbContext(_summaryDatabasePath);

            foreach (var environmentId in environmentIds)
            {
                using var command = context.Database.GetDbConnection().CreateCommand();
                command.CommandText = "select min(ApplicationUsageSummary.Date) from ApplicationUsageSummary where EnvironmentId=@environmentId";
                command.Parameters.Add(new SqliteParameter("environmentId", environmentId));

                // The raw command uses the context's underlying connection, which has to be open
                // before `ExecuteReader`.
                context.Database.OpenConnection();

                using var reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // `min()` over zero matching rows still returns one row holding NULL,
                        // hence the `IsDBNull` check.
                        var resultData = reader.IsDBNull(0) ? null : reader.GetString(0);
                        if (!string.IsNullOrEmpty(resultData))
                            dates.Add(DateTime.Parse(resultData));
                    }
                }
            }

            if (!dates.Any())
            {
                return null;
            }

            return dates.Min();
        }

        /// <summary>
        /// Filters rows by an inclusive SQL BETWEEN, with `dateTo` moved back one day so it acts as
        /// an exclusive end. Example: dateFrom day 1 and dateTo day 8 return days 1 through 7. An
        /// empty environment list adds no environment filter.
        /// </summary>
        public List<ApplicationUsageSummaryDbModel> GetUsageSummary(List<string> environmentIds, DateTime dateFrom, DateTime dateTo, string search)
        {
            using var context = new SummaryDbContext(_summaryDatabasePath);

            var command = "select * from ApplicationUsageSummary where date(Date) between date(@dateFrom) and date(@dateTo)";

            var sqlParameters = new List<SqliteParameter>
            {
                new SqliteParameter("dateFrom", dateFrom.ToString(SummaryDateFormat)),
                new SqliteParameter("dateTo", dateTo.Subtract(TimeSpan.FromDays(1)).ToString(SummaryDateFormat))
            };
            if (environmentIds.Count > 0)
            {
                // Builds one named placeholder per environment (@environmentId0, @environmentId1,
                // …), so the values are bound as parameters rather than placed in the SQL text.
                command += " and EnvironmentId in (" + string.Join(", ", environmentIds.Select((e, i) => string.Format("@environmentId{0}", i))) + ")";
                sqlParameters.AddRange(environmentIds.Select((e, i) => new SqliteParameter(string.Format("environmentId{0}", i), e)));
            }
            if (!string.IsNullOrEmpty(search))
            {
                // The term is wrapped in % for substring matching. `lower()` is applied only to
                // the column, not to the search value. Rows with an empty ApplicationName are
                // excluded.
                command += " and ApplicationName <> '' and lower(ApplicationName) like @search";
                sqlParameters.Add(new SqliteParameter("search", $"%{search}%"));
            }

            return context.ApplicationUsageSummary.FromSqlRaw(command, sqlParameters.ToArray()).ToList();
        }

        /// <summary>
        /// Removes every row for the tenant whose `Date` string equals the given day in yyyy-MM-dd
        /// form.
        /// </summary>
        private async Task DeleteSummaryRecords(Guid tenantId, DateTime date)
        {
            using var context = new SummaryDbContext(_summaryDatabasePath);

            //delete if exists
            if (context.ApplicationUsageSummary.Any(s => s.TenantId == tenantId.ToString() && s.Date == date.ToString(SummaryDateFormat)))
            {
                var oldRecords = context.ApplicationUsageSummary.Where(s => s.TenantId == tenantId.ToString() && s.Date == date.ToString(SummaryDateFormat));
                context.ApplicationUsageSummary.RemoveRange(oldRecords);
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Only sets the flag; running loops stop at their next check rather than immediately.
        /// </summary>
        public void CancelSummaryCreationTask()
        {
            _taskCancelled = true;
        }
    }
}
