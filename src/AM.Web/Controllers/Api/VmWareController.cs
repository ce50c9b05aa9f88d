/*
 * Handles VMware hypervisor requests for imaging. Connect stores the server, user, password and
 * certificate flag in the HTTP session, and the session-backed properties rebuild a ConnectionInfo
 * from them whenever it is read. That rebuilt connection is used here only by Connect. The other
 * endpoints read resources and virtual disks, get a vSphere URL, delete or detach a machine, or
 * list datastore directories. They pass environment and recipe ids, or a connection taken from the
 * request body, to their services.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Data.WellKnown;
using AM.Web.Models.Imaging;
using AM.Web.Services.Actions;
using AM.Web.Services.Hypervisors;
using AM.Web.Services.Hypervisors.Utilities;
using AM.Web.Services.Imaging;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Types;
using AutomationMachine.Hypervisor.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ConnectionInfo = AutomationMachine.Hypervisor.Entities.ConnectionInfo;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/hypervisors/vmware")]
    public class VmWareController : Controller
    {
        private readonly IImageManagementService _imageManagementService;
        private readonly IVmWareActionService _vmWareActionService;
        private readonly IVmWareFileService _fileService;
        private readonly ILogger<VmWareController> _logger;
        private readonly IHypervisorService _hypervisorService;

        /// <summary>
        /// Each get and set goes through the current request's session, so a value set in Connect
        /// is visible to later requests in that session only.
        /// </summary>
        private string Server
        {
            get { return HttpContext.Session.GetString("VmWareServer"); }
            set { HttpContext.Session.SetString("VmWareServer", value); }
        }

        private string Username
        {
            get { return HttpContext.Session.GetString("VmWareUser"); }
            set { HttpContext.Session.SetString("VmWareUser", value); }
        }

        private string Password
        {
            get { return HttpContext.Session.GetString("VmWarePassword"); }
            set { HttpContext.Session.SetString("VmWarePassword", value); }
        }

        bool IgnoreCertificateErrors
        {
            get
            {
                var value = HttpContext.Session.GetString("VmWareAcceptAllCertificates");
                // bool.Parse throws when the session has no entry yet, so this can be read only
                // after Connect has stored the flag.
                return bool.Parse(value);
            }
            set { HttpContext.Session.SetString("VmWareAcceptAllCertificates", value.ToString()); }
        }

        /// <summary>
        /// A new ConnectionInfo is built on every access from the current session values.
        /// </summary>
        private ConnectionInfo VmWareConnectionInfo => new ConnectionInfo(Server, Username, Password)
        {
            IgnoreCertificateErrors = IgnoreCertificateErrors
        };
        
        public VmWareController(IHypervisorService hypervisorService, IImageManagementService imageManagementService, IVmWareActionService vmWareActionService, IVmWareFileService fileService, ILogger<VmWareController> logger)
        {
            _imageManagementService = imageManagementService;
            _vmWareActionService = vmWareActionService;
            _fileService = fileService;
            _logger = logger;
            _hypervisorService = hypervisorService;
        }

        [Route("connect/{environmentId}")]
        [HttpPost]
        public IActionResult Connect([FromBody]ConnectionInfo connectionInfo, Guid environmentId)

        {
            Server = connectionInfo.Server;
            Username = connectionInfo.User;
            // The password comes from ResolveConnectionInfo for the environment, while the server
            // and user are taken from the body as sent.
            Password = connectionInfo.ResolveConnectionInfo(environmentId).Password;
            
            // The flag is stored before connecting because VmWareConnectionInfo reads it back from
            // the session.
            IgnoreCertificateErrors = connectionInfo.IgnoreCertificateErrors;

            // The session values stay set even if connecting fails. A failure returns its
            // exception message as a 400, and success returns 204.
            try
            {
                _hypervisorService.Connect(VmWareConnectionInfo);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            return NoContent();
        }

        [Route("resources")]
        [HttpGet]
        public async Task<HypervisorResourcesModel> GetVmWareConfiguration([FromQuery]Guid environment)
        {
            return await _imageManagementService.GetVirtualMachineDetails(environment);
        }

        [Route("virtualdisks")]
        [HttpGet]
        public async Task<List<string>> GetVirtualDisks([FromQuery] Guid environment, Guid recipe)
        {
            return await _imageManagementService.GetVirtualDisks(environment, recipe);
        }

        [Route("machine/{name}/vsphere")]
        [HttpGet]
        public async Task<IActionResult> GetMachineVSphereUrl(string name, [FromQuery] Guid environment, [FromQuery] Guid recipe)
        {
            var result = await _vmWareActionService.GetVirtualMachineVSphereUrl(environment, recipe, name);
            return Ok(new { url = result });
        }

        [Route("machine/{name}")]
        [HttpDelete]
        public async Task DeleteVirtualMachine(string name, [FromQuery]Guid environment, [FromQuery]Guid recipe, [FromQuery]bool detach, [FromQuery]bool deleteFromDisk, [FromQuery]string subscriberId, [FromQuery]Guid actionId)
        {
            try
            {
                // When detach is set, only the detach call runs and the action returns.
                // subscriberId and actionId are used only on this path, while deleteFromDisk goes
                // to both calls.
                if (detach)
                {
                    _vmWareActionService.DetachVirtualMachine(environment, recipe, name, deleteFromDisk, subscriberId, actionId);
                    return;
                }

                await _vmWareActionService.DeleteVirtualMachine(environment, recipe, name, deleteFromDisk);
            }
            catch (Exception ex)
            {
                // The log message names whichever path was taken. A bare throw rethrows the
                // exception with its stack trace intact.
                var reason = detach ? $"Failed to detach virtual disk and delete virtual machine \"{name}\"." : $"Failed to delete virtual machine \"{name}\".";
                _logger.LogError(ex, reason);
                throw;
            }
        }

        [Route("directories")]
        [HttpPost]
        public Task<IEnumerable<DataStoreFile>> GetDirectories([FromBody]VmWareFileRequestModel request)
        {
            // This endpoint uses the connection info in the request body, not the session values.
            return _fileService.GetDirectories(request.ConnectionInfo, request.EnvironmentId, request.Path);
        }
    }
}
