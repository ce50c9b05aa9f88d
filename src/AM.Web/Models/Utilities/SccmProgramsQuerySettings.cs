/*
 * SCCM connection details plus the environment id to query programs for.
 */
namespace AM.Web.Models.Utilities
{
    public class SccmProgramsQuerySettings : SccmConnectionInfo
    {
        public SccmProgramsQuerySettings() { }

        public string EnvironmentId { get; set; }
    }
}
