/*
 * Serves layer details for an environment, either from the local repository or over HTTP from
 * another configured server. The local single-layer read maps the stored layer and then adds its
 * package list from the partial object service. The remote read looks up the server address, calls
 * the layer route built by AmRoutes and deserializes the JSON reply.
 */
using AM.Web.Models.Data.Layers;
using AM.Web.Models.Data.Update;
using AM.Web.Services.Configuration;
using AM.Web.Services.Wizard;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.Layers
{
    /// <summary>
    /// Layer management service.
    /// </summary>
    public class LayerManagementService : ILayerManagementService
    {
        private readonly IAmServerConfigurationService _remoteServerConfigurationService;
        private readonly IPartialObjectService _partialObjectService;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="remoteServerConfigurationService"></param>
        /// <param name="partialObjectService"></param>
        public LayerManagementService(IAmServerConfigurationService remoteServerConfigurationService, IPartialObjectService partialObjectService)
        {
            _remoteServerConfigurationService = remoteServerConfigurationService;
            _partialObjectService = partialObjectService;
        }

        /// <inheritdoc/>
        public IEnumerable<LayerDetailsDto> GetLayerList(Guid environmentId)
        {
            // The repository is resolved per environment from the application context's data
            // manager container, and the filter keeps only layers whose EnvironmentInfo.Id
            // matches. Where and Select are deferred, so filtering and mapping run when the caller
            // enumerates the result.
            IAMRepository repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;
            return repository
                .GetAllLayers()
                .Where(l => l.EnvironmentInfo.Id == environmentId)
                .Select(LayerDetailsDto.FromAmLayer);
        }

        /// <inheritdoc/>
        public LayerDetailsDto GetLayer(Guid environmentId, Guid layerId)
        {
            AmLayer layer = AmLayer.GetLayer(layerId, environmentId);
            LayerDetailsDto result = LayerDetailsDto.FromAmLayer(layer);
            // The package list is not filled by the mapping, so it is added here from the partial
            // object service, keyed by environment, layer and the Layer entity type.
            result.PackageList = _partialObjectService.GetPackageListDetails(environmentId, layerId, EntityType.Layer, true, true);

            return result;
        }

        /// <inheritdoc/>
        public async Task<LayerDetailsDto> GetRemoteLayer(Guid serverId, Guid environmentId, Guid layerId, AmAuthorizationContext authorizationContext)
        {
            using TokenHttpClient client = new TokenHttpClient(authorizationContext);
            // The client is disposed when the method returns, on success and on failure.
            try
            {
                AmServer server = _remoteServerConfigurationService.GetAmServer(serverId);
                var response = await client.GetAsync(server.Address + "/" + AmRoutes.GetEnvironmentLayer(environmentId, layerId) + "?ignoreAvailablePackages=true");
                if (response.IsSuccessStatusCode)
                {
                    string data = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<LayerDetailsDto>(data);
                }

                // A non-success status throws here and is caught just below, so every failure
                // reaches the caller as an Exception with this message and the cause as its inner
                // exception.
                throw new Exception("Cannot retrieve remote layer details.");
            }
            catch (Exception e)
            {
                throw new Exception("Cannot retrieve remote layer details.", e);
            }
        }
    }
}
