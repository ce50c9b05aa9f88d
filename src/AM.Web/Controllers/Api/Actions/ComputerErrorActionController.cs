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
    /// Allows you to manage computer errors.
    /// </summary>
    [Authorize]
    [Route("api/actions")]
    public class ComputerErrorActionController : Controller
    {
        private readonly IComputerErrorService _errorService;

        public ComputerErrorActionController(IComputerErrorService errorService)
        {
            _errorService = errorService;
        }

        /// <summary>
        /// Clears Computer connection errors for selected machines.
        /// </summary>
        /// <param name="models">
        /// Collection of machines.
        /// </param>
        /// <remarks>
        /// <b>Request Url</b> - <code>api/actions/clear-errors</code>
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
        ///    <description>computerId - Guid of computer to clear connection error</description>
        ///    </item>
        /// </list>
        /// </remarks>
        [HttpPost("clear-errors")]
        public async Task<IActionResult> ClearErrors([FromBody] SimpleActionModel[] models)
        {
            // Select is lazy, so the tasks start only when WhenAll enumerates them. Each model
            // then runs on its own thread-pool task, so ClearErrors calls for different computers
            // run concurrently and in no set order. A duplicate entry clears the same computer
            // twice, possibly at the same time.
            var tasks = models.Select(model => Task.Run(() =>
            {
                _errorService.ClearErrors(model.EnvironmentId, model.ComputerId);
            }));

            // An empty array completes at once and still returns Ok. If any call throws, the
            // exception surfaces here after every task ends, so Ok is never returned.
            await Task.WhenAll(tasks);

            return Ok();
        }
    }
}
