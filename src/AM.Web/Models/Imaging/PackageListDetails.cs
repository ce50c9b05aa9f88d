/*
 * Holds two package lists, the available ones and the entity's own. The constructor starts both
 * empty, so neither is null by default.
 */
using System.Collections.Generic;
using AM.Web.Models.Imaging.PartialObjects;

namespace AM.Web.Models.Imaging
{
    public class PackageListDetails
    {
        public List<AmVariablesContainerModel> AvailablePackages { get; set; }
        public List<AmVariablesContainerModel> EntityPackages { get; set; }

        public PackageListDetails()
        {
            AvailablePackages = new List<AmVariablesContainerModel>();
            EntityPackages = new List<AmVariablesContainerModel>();
        }
    }
}
