using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Reporting.UsageReporting;

namespace AM.Web.Services.Reporting.Summary
{
    /// <summary>
    /// Builds the daily user usage summaries of ReportSummaries.db from the logon sessions and reports from them.
    /// </summary>
    public interface IUserUsageSummaryReportService
    {
        /// <summary>
        /// Summarises every non-template environment from its last summarised day up to yesterday.
        /// </summary>
        Task CreateUserUsageSummary();

        /// <summary>
        /// Rebuilds one row per day from startDate up to, but not including, endDate; rows already
        /// there for those days are replaced.
        /// </summary>
        Task CreateUserUsageSummary(string environmentId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Earliest summarised day of the given environments, or null when they have no rows.
        /// </summary>
        DateTime? GetFirstUsageDate(IEnumerable<string> environmentIds);

        IEnumerable<ReportItem> GetConcurrentUsersReport(IEnumerable<string> environmentIds, DateTime dateFrom, DateTime dateTo, string timeFrame);

        IEnumerable<ReportItem> GetUniqueUsersReport(IEnumerable<string> environmentIds, DateTime dateFrom, DateTime dateTo, string timeFrame);
    }
}
