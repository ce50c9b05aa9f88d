/*
 * Report item extended with the unique user ids recorded for that date.
 */
using System.Collections.Generic;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UniqueUserReportItem : ReportItem
    {
        public IEnumerable<string> UniqueUserIds { get; set; }
    }
}
