/*
 * One report data point: a date kept as text, plus a count.
 */
namespace AM.Web.Models.Reporting.UsageReporting
{
    public class ReportItem
    {
        public string Date { get; set; }

        public int Count { get; set; }
    }
}
