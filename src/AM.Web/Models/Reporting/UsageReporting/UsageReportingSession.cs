/*
 * One logon session linking a user and a computer, with logon and logoff times stored as long
 * values that UsageReportingSessionWithDateTime reads as DateTime ticks.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UsageReportingSession
    {
        public long Id { get; set; }
        public long LogonTimestamp { get; set; }
        public long LogoffTimestamp { get; set; }
        public virtual UsageReportingUser User { get; set; }
        public virtual UsageReportingComputer Computer { get; set; }
    }
}
