/*
 * Concurrent-user report points plus an optional earliest date, which is null when unset.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UsageReportingResponse
    {
        public IEnumerable<ReportItem> ConcurentUsers { get; set; }
        public DateTime? MinDate { get; set; }
    }
}
