/*
 * Server address and login details for an SCCM connection.
 */
namespace AM.Web.Models.Utilities
{
    public class SccmConnectionInfo
    {
        public string Server { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
