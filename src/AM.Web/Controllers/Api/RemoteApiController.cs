using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Variables.Overrides;
using AM.Web.Services.Data;
using AM.Web.Services.Data.Collections;
using AM.Web.Services.Data.EnvironmentCompare;
using AM.Web.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api
{
    /// <summary>
    /// The routes that other AM servers call on this one
    /// </summary>
    [Authorize]
    [Route(AmRoutes.ApiRemote)]
    public class RemoteApiController : Controller
    {
        private readonly IEnvironmentsService _environmentsService;
        private readonly ITenantsService _tenantsService;
        private readonly IEnvironmentCompareService _environmentCompareService;
        private readonly IVariableProviderService _variableProviderService;
        private readonly ICollectionsManagementService _collectionsManagementService;

        public RemoteApiController(IEnvironmentsService environmentsService, ITenantsService tenantsService,
            IEnvironmentCompareService environmentCompareService, IVariableProviderService variableProviderService,
            ICollectionsManagementService collectionsManagementService)
        {
            _environmentsService = environmentsService;
            _tenantsService = tenantsService;
            _environmentCompareService = environmentCompareService;
            _variableProviderService = variableProviderService;
            _collectionsManagementService = collectionsManagementService;
        }

        [HttpGet("environments")]
        public IActionResult GetEnvironments()
        {
            return new JsonResult(_environmentsService.GetAllEnvironments());
        }

        [HttpGet("tenants")]
        public IActionResult GetTenants()
        {
            return new JsonResult(_tenantsService.GetAllTenants());
        }

        [HttpGet("compare/{environmentId}")]
        public async Task<IActionResult> GetComparisonModel(Guid environmentId)
        {
            return new JsonResult(await _environmentCompareService.GetDeferredComparisonModel(environmentId));
        }

        [HttpGet("package/variables/{environmentId}/{packageId}")]
        public IActionResult GetPackageVariables(Guid environmentId, Guid packageId)
        {
            return Variables(() => _variableProviderService.GetPackageVariables(environmentId, packageId));
        }

        [HttpGet("layer/variables/{environmentId}/{layerId}")]
        public IActionResult GetLayerVariables(Guid environmentId, Guid layerId)
        {
            return Variables(() => _variableProviderService.GetLayerVariables(environmentId, layerId));
        }

        [HttpGet("collection/variables/{environmentId}/{collectionId}")]
        public IActionResult GetCollectionVariables(Guid environmentId, Guid collectionId)
        {
            return Variables(() => _variableProviderService.GetCollectionVariables(environmentId, collectionId));
        }

        private static IActionResult Variables(Func<List<AmVariableOverrideModel>> variables)
        {
            try
            {
                return new JsonResult(new RemoteApiResult<List<AmVariableOverrideModel>> { Result = variables() });
            }
            catch (Exception e)
            {
                return new JsonResult(new RemoteApiResult<List<AmVariableOverrideModel>> { ErrorMessage = e.Message });
            }
        }

        [HttpGet("/" + AmRoutes.ApiData + "/environments/{environmentId}/collections/{collectionId}")]
        public IActionResult GetCollection(Guid environmentId, Guid collectionId)
        {
            return new JsonResult(_collectionsManagementService.GetCollection(environmentId, collectionId, true, false, true));
        }
    }
}
