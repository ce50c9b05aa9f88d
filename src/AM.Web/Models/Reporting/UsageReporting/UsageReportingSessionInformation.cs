/*
 * Flat session record with user, computer, environment and collection fields side by side, using
 * the same long timestamps as UsageReportingSession.
 */
namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UsageReportingSessionInformation
    {
        public string UserSID { get; set; }
        public string UserName { get; set; }
        public long LogonTimeStamp { get; set; }
        public long LogoffTimeStamp { get; set; }
        public string ComputerID { get; set; }
        public string ComputerName { get; set; }
        public string EnvironmentID { get; set; }
        public string CollectionID { get; set; }
    }
}
