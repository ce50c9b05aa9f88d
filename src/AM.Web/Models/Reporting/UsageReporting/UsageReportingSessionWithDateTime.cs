/*
 * Copies a session and adds DateTime forms of its two timestamps.
 */
using System;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public sealed class UsageReportingSessionWithDateTime : UsageReportingSession
    {
        public DateTime LogonDate { get; set; }
        public DateTime LogoffDate { get; set; }

        public UsageReportingSessionWithDateTime(UsageReportingSession session)
        {
            Id = session.Id;
            LogonTimestamp = session.LogonTimestamp;
            LogoffTimestamp = session.LogoffTimestamp;
            this.User = session.User;
            Computer = session.Computer;
            // new DateTime(long) reads the value as ticks with Kind Unspecified, so 0 gives
            // DateTime.MinValue and a negative or too-large value throws
            // ArgumentOutOfRangeException.
            LogonDate = new DateTime(LogonTimestamp);
            LogoffDate = new DateTime(LogoffTimestamp);
        }
    }
}
