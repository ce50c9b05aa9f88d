/*
 * Holds two layer lists, the available ones and the entity's own. The constructor starts both
 * empty, so neither is null by default.
 */
using System.Collections.Generic;
using AM.Web.Models.Imaging.PartialObjects;

namespace AM.Web.Models.Imaging
{
    public class LayerListDetails
    {
        public List<AmVariablesContainerModel> AvailableLayers { get; set; }
        public List<AmVariablesContainerModel> EntityLayers { get; set; }

        public LayerListDetails()
        {
            AvailableLayers = new List<AmVariablesContainerModel>();
            EntityLayers = new List<AmVariablesContainerModel>();
        }
    }
}
