using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AM.Web.Controllers.Api.Actions;
using System;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.WellKnown;
using AM.Web.Imaging.Progress;
using AM.Web.Models.Data.Layers;
using AM.Web.Services.Packaging;
using AM.Web.Services.Wizard;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models.Environment;
using AM.Web.Models.Packages;
using AM.Web.Services.File;
using AM.Web.Services.Imaging;

namespace AM.Web.Controllers.Api.Environments
{
    /// <summary>
    /// Allows management of packages
    /// </summary>
    [Authorize]
    [Route("api/data")]
    public class PackagesApiController : Controller
    {
        /// <summary>
        /// This is the only dependency; every endpoint below delegates to this service.
        /// </summary>
        private readonly IPackageManagementService _packageManagementService;
        
        public PackagesApiController(
            IPackageManagementService packageManagementService
        )
        {
            _packageManagementService = packageManagementService;
        }
        
        /// <summary>
        /// Gets all packages in an environment
        /// </summary>
        /// <param name="environmentId">ID of the environment that the packages belong to</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/packages</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the packages belong to<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/packages")]
        public Task<IOrderedEnumerable<PackageDto>> GetEnvironmentPackages(string environmentId)
        {
            // The service Task is returned without awaiting it. The order of the packages is
            // whatever the service's IOrderedEnumerable defines.
            return _packageManagementService
                .GetEnvironmentPackages(GuidUtilities.ParseGuid(environmentId));
        }

        /// <summary>
        /// Gets a package by id
        /// </summary>
        /// <param name="environmentId">ID of the environment containing the package</param>
        /// <param name="packageId">ID of the package group to get</param>
        /// <param name="serverId">Optional ID of the server hosting the environment</param>
        /// <remarks>
        /// <b>Environment ID and Package Group ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/packages/5198E0F2-93C4-423F-A090-654FE01EFE06</code>
        /// <b>Environment ID, Package Group ID & Server ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/packages/5198E0F2-93C4-423F-A090-654FE01EFE06?serverId=ccb2835b-7178-4410-84bb-c1e4a2b032b3</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the package group belongs to<p></p>
        /// <c>packageId</c> - Guid of the package group to get<p></p>
        /// <c>serverId</c> - Optional Guid of the server hosting the environment<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/packages/{packageId}")]
        public Task<PackageDetailsDto> GetEnvironmentPackage(Guid environmentId, Guid packageId,
            [FromQuery] Guid serverId)
        {
            // A serverId missing from the query binds to Guid.Empty and is passed to the service
            // unchanged. The choice between a local and a remote read is left to the service.
            return _packageManagementService.GetEnvironmentPackage(environmentId, packageId, serverId);
        }

        /// <summary>
        /// Saves package group
        /// </summary>
        /// <param name="request">Package group to save</param>
        /// <param name="environmentId">ID of the environment</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/12553c04-d2f4-4f92-8137-33c12b462710/packages</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment<p></p>
        /// </remarks>
        [HttpPost("environments/{environmentId}/packages")]
        public Task<PackageDetailsDto> SaveEnvironmentPackage([FromBody] PackageDto request, string environmentId)
        {
            // environmentId is passed through as raw route text, so any parsing happens inside the
            // service.
            return _packageManagementService.SaveEnvironmentPackage(request, environmentId);
        }

        /// <summary>
        /// Saves package group actions
        /// </summary>
        /// <param name="environmentId">ID of the environment containing the package groups and actions</param>
        /// <param name="request">Package group and action data to save</param>
        /// <param name="packageId">ID of the package group</param>
        /// <remarks>
        /// <b>Environment ID & Package Group ID</b> <code>api/data/environments/12553c04-d2f4-4f92-8137-33c12b462710/packages/00529ef5-a386-4288-9c94-7a65d1aebe82/actions</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment containing the package groups and actions<p></p>
        /// <c>packageId</c> - Guid of the package group<p></p>
        /// </remarks>
        [HttpPost("environments/{environmentId}/packages/{packageId}/actions")]
        public Task<PackageDetailsDto> SaveEnvironmentPackageActions(string environmentId, string packageId,
            [FromBody] SavePackageActionsDto request)
        {
            // The service takes packageId before environmentId, which is the reverse of the route
            // order. Swapping them would look up the wrong ids without any compile error.
            return _packageManagementService.SaveEnvironmentPackageActions(GuidUtilities.ParseGuid(packageId), GuidUtilities.ParseGuid(environmentId), request);
        }
        
        /// <summary>
        /// Duplicates package group
        /// </summary>
        /// <param name="environmentId">ID of the environment that the package group belongs to</param>
        /// <param name="packageId">ID of the package group</param>
        /// <remarks>
        /// <b>Environment ID & Package Group ID</b> <code>api/data/environments/CE7B58AA-71AC-4ADB-8678-6247067E6691/package/8BED1953-66D7-4E0E-BB52-A4BCE9FD0256</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the package group belongs to<p></p>
        /// <c>packageId</c> - Guid of the package group<p></p>
        /// </remarks>
        [HttpPost("environments/{environmentId}/package/{packageId}/duplicate")]
        public Task<PackageDetailsDto> DuplicateEnvironmentPackage(string environmentId, string packageId)
        {
            // This route uses the singular "package" segment plus "/duplicate", unlike the
            // "packages" routes above. Clients must call exactly this path.
            return _packageManagementService.DuplicateEnvironmentPackage(environmentId, packageId);
        }
        

        /// <summary>
        /// Downloads a package as an .amp file
        /// </summary>
        /// <param name="environmentId">ID of the environment that the package belongs to</param>
        /// <param name="packageId">ID of the package</param>
        /// <remarks>
        /// <b>Environment ID & Package ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/package/8D5FDC4D-E721-4C92-89E5-0C005AF41DEC/download</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the package belongs to<p></p>
        /// <c>packageId</c> - Guid of the package<p></p>
        /// 
        /// <b>Example Request Body</b>
        /// The download method does not have a request body
        /// </remarks>
        [HttpGet("environments/{environmentId}/package/{packageId}/download")]
        public async Task<FileStreamResult> DownloadEnvironmentPackage(string environmentId, string packageId)
        {
            // The stream comes back from the service already opened. FileStreamResult disposes it
            // after the response body has been written.
            var stream = await _packageManagementService.DownloadEnvironmentPackage(environmentId, packageId);
            
            // No download file name is given, so no Content-Disposition file name is sent. The
            // client has to choose a name for the .amp file itself.
            return File(stream, "application/octet-stream");
        }
        
        /// <summary>
        /// Deletes a package
        /// </summary>
        /// <param name="environmentId">ID of the environment that the package group belongs to</param>
        /// <param name="packageId">ID of the package group</param>
        /// <remarks>
        /// <b>Environment ID and Package Group ID</b> <code>api/data/environments/CE7B58AA-71AC-4ADB-8678-6247067E6691/package/759743F3-ECB8-425E-A021-D333AF7B02F8 </code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the package group belongs to<p></p>
        /// <c>packageId</c> - Guid of the package group<p></p>
        /// </remarks>
        [HttpDelete("environments/{environmentId}/package/{packageId}")]
        public IActionResult DeleteEnvironmentPackage(string environmentId, string packageId)
        {
            // Whatever the service returns for the delete is serialized as the JSON response.
            return new JsonResult(_packageManagementService.DeleteEnvironmentPackage(environmentId, packageId));
        }
    }
}
