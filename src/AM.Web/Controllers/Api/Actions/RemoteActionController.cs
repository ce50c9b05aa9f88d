using AM.Actions.Remote;
using AM.Web.Services.Actions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AM.Web.Controllers.Api.Actions
{
    /// <summary>
    /// Allows you to manage remote actions on computers.
    /// </summary>
    [Authorize]
    [Route("api/actions")]
    public class RemoteActionController : Controller
    {
        private readonly IRemoteActionService _remoteActionService;

        public RemoteActionController(IRemoteActionService remoteActionService)
        {
            _remoteActionService = remoteActionService;
        }
        
        /// <summary>
        /// Executes a remote action.
        /// </summary>
        /// <param name="model">
        /// Action details.
        /// </param>
        /// <remarks>
        /// <b>Request Url</b> - <code>api/actions/execute</code>
        /// <br/>
        /// <b>Body</b> - 
        /// <code>
        /// {
        ///   "EnvironmentId": "CE7B58AA-71AC-4ADB-8678-6247067E6691",
        ///   "SubscriberId": "BB29CB57-7150-49ED-9FB9-ACBD44891D3F",
        ///   "ActionName": "CreateSnapshot",
        ///   "ComputerActions": [
        ///     {
        ///       "ComputerId": "51A35B91-C098-4132-9FB4-4F31465D15B9",
        ///       "ActionId": "50339b61-6b68-41fc-b0fe-37c9fcdaf3e7"
        ///     },
        ///     {
        ///       "ComputerId": "9B51C7BF-C052-4A5B-809C-519B2DD619B0",
        ///       "ActionId": "90125346-ad43-40f8-9fb7-d6844f8a9b6e"
        ///     }
        ///   ],
        ///   "ActionParameters": {}
        /// }
        /// </code>
        /// <list type="bullet">
        ///    <item>
        ///    <description>EnvironmentId - Guid of environment which the computer belongs to</description>
        ///    </item>
        ///     <item>
        ///    <description>SubscriberId - Guid of the remote subscriber executing the action</description>
        ///    </item>
        ///    <item>
        ///    <description>ActionName - The name of the remote action to be executed</description>
        ///    </item>
        ///    <item>
        ///    <description>ComputerActions - A list of action Ids and computers to be executed on</description>
        ///    </item>
        ///    <item>
        ///    <description>The name of any required parameters</description>
        ///    </item>
        /// </list>
        /// </remarks>
        [HttpPost("execute")]
        public async Task ExecuteAction([FromBody] AmRemoteActionModel model)
        {
            var tasks = new List<Task>();
            foreach(var c in model.ComputerActions) {
                tasks.Add(Task.Run(() => _remoteActionService.Execute(
                    model.EnvironmentId,
                    c.ComputerId,
                    model.ActionName,
                    model.SubscriberId,
                    c.ActionId)));
            }

            await Task.WhenAll(tasks);
        }
    }
}
