using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using AM.Web.Services.Data.Layers;
using AM.Web.Models.Data.Layers;
using AM.Web.Services.Wizard;
using System.Collections.Generic;
using System;
using AM.Web.Services.Imaging;
using AutomationMachine.Data.Domain.Models.Environment;
using AM.Web.Models;
using AM.Web.Controllers.Api.Actions;
using AM.Web.Services.File;
using AM.Web.Imaging.Progress;
using AM.Web.Utilities.Startup.Authorization;

namespace AM.Web.Controllers.Api.Environments
{
    /// <summary>
    /// Allows management of package group layers
    /// </summary>
    [Authorize]
    [Route("api/data")]
    public class LayerApiController : Controller
    {
        private readonly ILayerManagementService _layerManagementService;
        private readonly IPartialObjectService _partialObjectService;

        public LayerApiController(
            ILayerManagementService layerManagementService,
            IPartialObjectService partialObjectService
        )
        {
            _layerManagementService = layerManagementService;
            _partialObjectService = partialObjectService;
        }

        /// <summary>
        /// Gets all layers
        /// </summary>
        /// <param name="environmentId">ID of the environment that the categories belong to</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/layers</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the categories belong to<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/layers")]
        public IEnumerable<LayerDetailsDto> GetEnvironmentLayers(Guid environmentId)
        {
            return _layerManagementService.GetLayerList(environmentId);
        }

        /// <summary>
        /// Gets a layer by ID
        /// </summary>
        /// <param name="environmentId">ID of the environment that the categories belong to</param>
        /// <param name="layerId">ID of the layer to get</param>
        /// <param name="serverId">Optional ID of the server hosting this layer</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/layers/79BA9A7C-2CF6-4B7F-B121-3C88C472FB7B</code>
        /// <b>Environment ID & Server ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/layers/79BA9A7C-2CF6-4B7F-B121-3C88C472FB7B?serverId=ccb2835b-7178-4410-84bb-c1e4a2b032b3</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the categories belong to<p></p>
        /// <c>layerId</c> - Guid of the layer to get<p></p>
        /// <c>serverId</c> - Optional Guid of the server hosting this layer<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/layers/{layerId}")]
        public LayerDetailsDto GetEnvironmentLayer(Guid environmentId, Guid layerId, [FromQuery] Guid serverId)
        {
            LayerDetailsDto layer = null;
            // A serverId that is missing from the query binds to Guid.Empty, so leaving it out
            // reads the layer from the local environment. Any other value fetches the layer from
            // that server and passes along the caller's authorization context.
            if (serverId == Guid.Empty)
            {
                layer = _layerManagementService.GetLayer(environmentId, layerId);
            }
            else
            {
                // The remote lookup is waited on synchronously through Result. A failure in it
                // therefore surfaces as an AggregateException wrapping the original exception.
                layer = _layerManagementService.GetRemoteLayer(serverId, environmentId, layerId, AmAuthorizationContext.FromHttpContext(HttpContext)).Result;
            }

            // A null from either lookup is returned as is. It is not turned into a 404 here.
            return layer;
        }
    }
}
