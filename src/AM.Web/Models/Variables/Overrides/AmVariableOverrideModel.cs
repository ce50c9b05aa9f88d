/*
 * Groups a package's variables into three lists, private, global and overridden variable models,
 * under the package name.
 */
using System.Collections.Generic;

namespace AM.Web.Models.Variables.Overrides
{
    public class AmVariableOverrideModel
    {
        public string PackageName { get; set; }
        public List<AmVariableModel> PrivateVariableModels { get; set; }
        public List<AmVariableModel> GlobalVariableModels { get; set; }
        public List<AmVariableModel> OverridenVariableModels { get; set; }
    }
}
