/*
 * SCCM program entry tagged with the environment id it belongs to.
 */
namespace AM.Web.Models.Sccm
{
    public class RootedSccmProgramModel : SccmProgramModel
    {
        public string EnvironmentId { get; set; }
    }
}
