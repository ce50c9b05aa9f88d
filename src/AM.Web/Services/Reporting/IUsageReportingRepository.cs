using System;
using System.Collections.Generic;
using AM.Web.Models.Reporting.UsageReporting;

namespace AM.Web.Services.Reporting
{
    /// <summary>
    /// The logon sessions that the AM agents report (UsageReporting.db) and the user counts made from them.
    /// </summary>
    public interface IUsageReportingRepository
    {
        /// <summary>
        /// Sessions of the given environments that overlap the range; both ends are inclusive.
        /// </summary>
        IEnumerable<UsageReportingSessionWithDateTime> GetAllSessions(List<string> environmentIds, DateTime dateFrom, DateTime dateTo);

        IEnumerable<ReportItem> GetMaxConcurrentUsersReport(List<UsageReportingSessionWithDateTime> allSessions, List<string> environmentIds, DateTime dateFrom, DateTime dateTo, string timeFrame);

        IEnumerable<UniqueUserReportItem> GetUniqueUsersReport(List<UsageReportingSessionWithDateTime> allSessions, List<string> environmentIds, DateTime dateFrom, DateTime dateTo);

        /// <summary>
        /// Day of the earliest logon over all environments, or DateTime.MinValue when there are no
        /// sessions.
        /// </summary>
        DateTime GetReportMinDate();

        /// <summary>
        /// Adds new users and computers, then the sessions, skipping sessions that are already
        /// stored.
        /// </summary>
        bool PostSessionInformation(List<UsageReportingSessionInformation> sessionInformation);
    }
}
