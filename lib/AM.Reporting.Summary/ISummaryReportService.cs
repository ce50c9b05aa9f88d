using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AM.Reporting.Summary
{
    /// <summary>
    /// Builds the daily application usage summaries of ReportSummaries.db from the raw data and reads them.
    /// </summary>
    public interface ISummaryReportService
    {
        Task CreateApplicationUsageSummary();

        Task CreateApplicationUsageSummary(Guid tenantId, DateTime startDate, DateTime endDate);

        DateTime? GetFirstUsageDate(IEnumerable<string> environmentIds);

        List<ApplicationUsageSummaryDbModel> GetUsageSummary(List<string> environmentIds, DateTime dateFrom, DateTime dateTo, string search);

        void CancelSummaryCreationTask();
    }
}
