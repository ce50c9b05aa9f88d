using AM.Web.Models.Data.Layers;
using AM.Web.Utilities.Startup.Authorization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.Layers
{
    /// <summary>
    /// Manages layers.
    /// </summary>
    public interface ILayerManagementService
    {
        /// <summary>
        /// Gets the layer list.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        IEnumerable<LayerDetailsDto> GetLayerList(Guid environmentId);

        /// <summary>
        /// Gets the layer by identifier.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="layerId">The layer identifier.</param>
        LayerDetailsDto GetLayer(Guid environmentId, Guid layerId);
        
        /// <summary>
        /// Gets the remote layer.
        /// </summary>
        /// <param name="serverId">The identifier of the remote AM server</param>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="layerId">The layer identifier.</param>
        /// <param name="authorizationContext">The authorization context</param>
        Task<LayerDetailsDto> GetRemoteLayer(Guid serverId, Guid environmentId, Guid layerId, AmAuthorizationContext authorizationContext);
    }
}
