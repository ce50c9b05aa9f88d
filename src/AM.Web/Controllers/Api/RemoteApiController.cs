/*
 * Serves JSON to other AM servers, with each handler forwarding to one injected service. The
 * variable lookups and the lock check wrap their outcome in RemoteApiResult, so a failure arrives
 * as ErrorMessage in a normal response. The other handlers let exceptions propagate, and the lock
 * check catches only FileLockedException. An export runs in three calls: Export creates a file id
 * and exports under it, Download streams that temp file, and DeleteTempFile removes it. Every
 * route requires an authenticated caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using AM.Web.Models.Data;
using AM.Web.Models.Variables.Overrides;
using AM.Web.Services.Data;
using AM.Web.Services.Data.Collections;
using AM.Web.Services.Data.EnvironmentCompare;
using AM.Web.Services.Data.EnvironmentCompare.EntityRelocation;
using AM.Web.Services.File;
using AutomationMachine.Data;
using AutomationMachine.Data.Exceptions;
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
        private readonly IEntityMoveLocalService _entityMoveLocalService;
        private readonly IAmFileService _fileService;

        public RemoteApiController(IEnvironmentsService environmentsService, ITenantsService tenantsService,
            IEnvironmentCompareService environmentCompareService, IVariableProviderService variableProviderService,
            ICollectionsManagementService collectionsManagementService, IEntityMoveLocalService entityMoveLocalService,
            IAmFileService fileService)
        {
            _entityMoveLocalService = entityMoveLocalService;
            _fileService = fileService;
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
            // The comparison model is awaited in full before it is serialized.
            return new JsonResult(await _environmentCompareService.GetDeferredComparisonModel(environmentId));
        }

        /// <summary>
        /// This controller has no ApiController attribute, so a route segment that does not parse
        /// as a Guid binds as Guid.Empty instead of giving an automatic 400.
        /// </summary>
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

        /// <summary>
        /// Any exception from the lookup becomes a 200 response whose ErrorMessage is the
        /// exception's message and whose Result is null, so callers must check ErrorMessage rather
        /// than the status code.
        /// </summary>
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

        /// <summary>
        /// The leading slash makes this template absolute, so the route ignores the controller's
        /// AmRoutes.ApiRemote prefix and answers under AmRoutes.ApiData instead.
        /// </summary>
        [HttpGet("/" + AmRoutes.ApiData + "/environments/{environmentId}/collections/{collectionId}")]
        public IActionResult GetCollection(Guid environmentId, Guid collectionId)
        {
            return new JsonResult(_collectionsManagementService.GetCollection(environmentId, collectionId, true, false, true));
        }

        [HttpGet("checkiflocked/{environmentId}/{entityId}")]
        public IActionResult CheckIfLocked(Guid environmentId, Guid entityId)
        {
            try
            {
                // CheckForLocks signals a lock only by throwing FileLockedException, so a normal
                // return means unlocked and gives Result false; a locked entity gives Result true
                // plus the message.
                _entityMoveLocalService.CheckForLocks(new AmObjectExportRequest { EnvironmentId = environmentId, ObjectId = entityId });
                return new JsonResult(new RemoteApiResult<bool> { Result = false });
            }
            catch (FileLockedException e)
            {
                return new JsonResult(new RemoteApiResult<bool> { Result = true, ErrorMessage = e.Message });
            }
        }

        [HttpPost("export/{subscriberGroupName}")]
        public async Task<IActionResult> Export(string subscriberGroupName, [FromBody] AmObjectExportRequest exportRequest)
        {
            // The id is created here so that the same value names the temp file and is returned to
            // the caller, who then passes it to Download and DeleteTempFile.
            var fileId = Guid.NewGuid();
            var exported = await _entityMoveLocalService.ExportEntityLocally(exportRequest, subscriberGroupName, fileId.ToString());
            // On failure the caller gets a fixed ErrorMessage, and Result stays Guid.Empty.
            return new JsonResult(exported
                ? new RemoteApiResult<Guid> { Result = fileId }
                : new RemoteApiResult<Guid> { ErrorMessage = "The export failed." });
        }

        [HttpGet("download/{fileId}")]
        public IActionResult Download(Guid fileId)
        {
            // The temp file is found by the id's string form; a missing file throws from the
            // FileStream constructor instead of giving 404. FileStreamResult disposes the stream
            // once the response is written, which closes the handle.
            return File(new FileStream(AmTemp.GetTempPath(fileId.ToString()), FileMode.Open, FileAccess.Read), "application/octet-stream");
        }

        [HttpPost("temp/delete/{fileId}")]
        public async Task<IActionResult> DeleteTempFile(string fileId)
        {
            // The id here is a plain string, unlike Download's Guid, so this route matches any
            // segment; the response is an empty 200 once the deletion has been awaited.
            await _fileService.DeleteTemporaryItem(fileId);
            return Ok();
        }
    }
}
