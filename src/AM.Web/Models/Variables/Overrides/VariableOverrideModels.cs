/*
 * Data shapes for variable overrides: package lists grouped three ways, a package variable paired
 * with its collection counterpart, and a merge request. The types that hold lists create them
 * empty up front, so readers can iterate them without null checks.
 */
using System.Collections.Generic;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Models.Imaging.PartialObjects;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models.Variables.Overrides
{
    public class VariableOverrideDetails
    {
        public List<AmVariablesContainerModel> AvailablePackages { get; set; }
        public List<AmVariablesContainerModel> CollectionPackages { get; set; }
        public List<AmVariablesContainerModel> OverWrittenPackages { get; set; }

        public VariableOverrideDetails()
        {
            AvailablePackages = new List<AmVariablesContainerModel>();
            CollectionPackages = new List<AmVariablesContainerModel>();
            OverWrittenPackages = new List<AmVariablesContainerModel>();
        }
    }

    public class VariableOverrideModel
    {
        public string PackageName { get; set; }

        /// <summary>
        /// Pairs the package's own variable with the collection-level variable for the same package
        /// name.
        /// </summary>
        public AmVariableModel PackageVariable { get; set; }
        public AmVariableModel CollectionVariable { get; set; }
    }

    public class MergeVariablesRequest
    {
        public ObjectType ObjectType { get; set; }
        /// <summary>
        /// Property initializers run on construction, so a JSON body that omits these members still
        /// yields an empty key and empty lists.
        /// </summary>
        public EnvironmentCompareKey EnvironmentKey { get; set; } = new EnvironmentCompareKey();
        public List<AmVariableModel> CollectionLevelVariableOverrides { get; set; } = new List<AmVariableModel>();
        public List<AmVariableModel> ModifiedPackageVariables { get; set; } = new List<AmVariableModel>();
    }
}
