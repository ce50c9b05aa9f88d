using AM.Web.Services.Actions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Text;

namespace AM.Web.Controllers.Api.Actions
{
    /// <summary>
    /// Allows you to manage the Remote Desktop functionality.
    /// </summary>
    [Authorize]
    [Route("api/actions")]
    public class RemoteDesktopActionController : Controller
    {
        private readonly IRemoteDesktopActionService _rdpService;

        public RemoteDesktopActionController(IRemoteDesktopActionService rdpService)
        {
            _rdpService = rdpService;
        }
        
        /// <summary>
        /// Downloads generated .rdp file with the remote desktop options of a computer
        /// </summary>
        /// <param name="environmentId">
        /// The Id of the computers environment
        /// </param>
        /// <param name="computerId">
        /// The Id of the computer for which to download the .rdp file
        /// </param>
        /// <remarks>
        /// <b>Request Url</b> - <code>api/actions/download-rdp/environment/{environmentId}/computer/{computerid}</code>
        /// <list type="bullet">
        ///    <item>
        ///    <description>environmentId - Guid of environment which the computer belongs to</description>
        ///    </item>
        ///    <item>
        ///    <description>computerId - Guid of the computer for which to download .rdp file</description>
        ///    </item>
        /// </list>
        /// </remarks>
        [HttpGet("download-rdp/environment/{environmentId}/computer/{computerid}")]
        public IActionResult DownloadRdpFile(Guid environmentId, Guid computerId)
        {
            var rdpFileContent = _rdpService.GetRdpFileContent(environmentId, computerId);

            var rdpFileBytes = Encoding.UTF8.GetBytes(rdpFileContent);

            return File(rdpFileBytes, "application/octet-stream", $"{computerId}.rdp");
        }
    }
}
