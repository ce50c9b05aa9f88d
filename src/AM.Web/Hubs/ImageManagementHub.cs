/*
 * A SignalR hub that joins each connection to one shared group when it connects, and lets callers
 * push a DeploymentTask to every member of that group.
 */
using System.Threading.Tasks;
using AM.Web.Imaging.Progress;
using Microsoft.AspNetCore.SignalR;

namespace AM.Web.Hubs
{
    public class ImageManagementHub : Hub
    {
        public const string GroupName = "ImageManagementGroup";

        public override async Task OnConnectedAsync()
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, GroupName);
            await base.OnConnectedAsync();
        }

        /// <summary>
        /// Sends to the whole group, the sender included, under the client method name
        /// ReceiveDeploymentTaskUpdate.
        /// </summary>
        public async Task SendDeploymentTaskUpdate(DeploymentTask deploymentTask)
        {
            await Clients.Group(GroupName).SendAsync("ReceiveDeploymentTaskUpdate", deploymentTask);
        }
    }
}
