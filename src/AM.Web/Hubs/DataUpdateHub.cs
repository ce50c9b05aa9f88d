/*
 * A SignalR hub that puts each new connection into one shared group, then sends the caller its own
 * connection id under the "ConnectionId" client method.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace AM.Web.Hubs
{
    public class DataUpdateHub : Hub
    {
        public const string GroupName = "DataUpdateGroup";

        public override async Task OnConnectedAsync()
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, GroupName);
            await base.OnConnectedAsync();
            await Clients.Caller.SendAsync("ConnectionId", Context.ConnectionId);
        }
    }
}
