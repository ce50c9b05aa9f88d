using System.Collections.Generic;
using AM.Web.Models.Imaging.PartialObjects;
using AutomationMachine.Data.Domain.Models.Packaging;
using AutomationMachine.Data.Domain.Models.Scripting;
using AutomationMachine.Data.Domain.Models.Scripting.AmVariables;
using AutomationMachine.Data.Domain.Models.Scripting.ScriptLanguages;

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
