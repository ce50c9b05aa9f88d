using AM.Web.Models.Variables.Overrides;
using System;
using System.Collections.Generic;

namespace AM.Web.Services.Data.EnvironmentCompare
{
    /// <summary>
    /// Service providing collection of all variables of an entity
    /// </summary>
    public interface IVariableProviderService
    {
        /// <summary>
        /// Get all variables that collection has
        /// </summary>
        /// <param name="environmentId">Id of environment</param>
        /// <param name="collectionId">Id of collection</param>
        List<AmVariableOverrideModel> GetCollectionVariables(Guid environmentId, Guid collectionId);

        /// <summary>
        /// Get all variables that package and its collection have
        /// </summary>
        /// <param name="environmentId">Id of environment</param>
        /// <param name="packageId">Id of package</param>
        List<AmVariableOverrideModel> GetPackageVariables(Guid environmentId, Guid packageId);
        /// <summary>
        /// Get all variables that layer and its collections have
        /// </summary>
        /// <param name="environmentId">Id of environment</param>
        /// <param name="layerId">Id of layer</param>
        List<AmVariableOverrideModel> GetLayerVariables(Guid environmentId, Guid layerId);
    }
}
