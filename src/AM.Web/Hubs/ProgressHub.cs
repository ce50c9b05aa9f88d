/*
 * A SignalR hub through which clients subscribe to progress updates by joining groups named after
 * task or group ids. The constants hold client method and endpoint names for other code to use.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace AM.Web.Hubs
{
    public class ProgressHub : Hub
    {
        public const string SendProgressName = "SendProgress";
        public const string OnCompleteName = "OnComplete";
        public const string OnSubtaskCompleteName = "OnSubtaskComplete";
        public const string SignalREndpointName = "progressHub";

        /// <summary>
        /// RegisterTask and RegisterGroup behave the same way: the given string becomes the group
        /// name exactly as passed.
        /// </summary>
        public async Task RegisterTask (string taskId)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, taskId);
        }

        public async Task RegisterGroup(string groupId)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, groupId);
        }
        /// <summary>
        /// Generates a fresh GUID, joins the caller to the group with that name and returns it, so
        /// the client learns which id to track.
        /// </summary>
        public async Task <string> RegisterTask2()
        {
            var taskId = Guid.NewGuid().ToString();

            await Groups.AddToGroupAsync(Context.ConnectionId, taskId);
            return taskId;
        }
    }
}
