/*
 * A named item with an Id, description, ordering number, SCCM program flag and AM variables. The
 * package and layer lists are built from these items.
 */
using System.Collections.Generic;
using AM.Web.Models.Variables;

namespace AM.Web.Models.Imaging.PartialObjects
{
    public class AmVariablesContainerModel
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Id { get; set; }

        public int OrderNumber { get; set; }
        
        public bool IsSccmProgram { get; set; }

        public List<AmVariableModel> AmVariableModels { get; set; }
    }
}
