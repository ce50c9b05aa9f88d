using System.Threading.Tasks;
using AutomationMachine.Data.Configuration;
using Microsoft.AspNetCore.Http;

namespace AM.Web.Services.Servers
{
    /// <summary>
    /// Checks on AM servers made for the current web request.
    /// </summary>
    public interface IAmServerService
    {
        /// <summary>
        /// Checks that the server is reachable and accepts the logged on user
        /// </summary>
        Task PingServer(AmServer server, HttpContext httpContext);
    }
}
