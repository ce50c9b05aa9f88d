using AM.Web.Models.Actions;
using AM.Web.Services.Actions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;

namespace AM.Web.Controllers.Api.Actions
{
    /// <summary>
    /// Allows you to manage computer maintenance.
    /// </summary>
    [Authorize]
    [Route("api/actions")]
    public class MaintenanceActionController : Controller
    {
        private readonly IMaintenanceActionService _maintenanceActionService;

        public MaintenanceActionController(IMaintenanceActionService maintenanceActionService)
        {
            _maintenanceActionService = maintenanceActionService;
        }
        
        /// <summary>
        /// Resets computer maintenance
        /// </summary>
        /// <param name="models">
        /// Action model containing environment and computer guids.
        /// </param>
        /// <remarks>
        /// <b>Request Url</b> - <code>api/actions/reset-maintenance</code>
        /// <b>Body</b> - 
        /// <code>
        /// [
        ///     {
        ///         "environmentId": "{Guid}",
        ///         "computerId": "{Guid}"
        ///     }
        /// ]
        /// </code>
        /// <list type="bullet">
        ///    <item>
        ///    <description>environmentId - Guid of environment which the computer belongs to</description>
        ///    </item>
        ///    <item>
        ///    <description>computerId - Guid of computer on which to reset maintenance</description>
        ///    </item>
        /// </list>
        /// </remarks>
        [HttpPost("reset-maintenance")]
        public async Task<IActionResult> ResetMaintenance([FromBody] SimpleActionModel[] models)
        {
            // Select is lazy, so the tasks start only when WhenAll enumerates them. Each model
            // gets its own thread-pool task, so ResetMaintenance must tolerate concurrent calls in
            // any order. A repeated environment and computer pair resets the same machine twice,
            // possibly in parallel.
            var tasks = models.Select(model => Task.Run(() =>
            {
                _maintenanceActionService.ResetMaintenance(model.EnvironmentId, model.ComputerId);
            }));

            // Waits for every reset to finish. An empty body array returns Ok immediately. If any
            // reset throws, that exception propagates from here instead of Ok.
            await Task.WhenAll(tasks);

            return Ok();
        }
    }
}
