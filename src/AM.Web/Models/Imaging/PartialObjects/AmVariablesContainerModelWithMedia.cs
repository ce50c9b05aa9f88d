/*
 * An AmVariablesContainerModel that also carries a media revision.
 */
using AM.Web.Models.Packages;

namespace AM.Web.Models.Imaging.PartialObjects
{
    public class AmVariablesContainerModelWithMedia : AmVariablesContainerModel
    {
        public MediaRevisionDto MediaRevision { get; set; }
    }
}
