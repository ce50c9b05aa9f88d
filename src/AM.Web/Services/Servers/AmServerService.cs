/*
 * Checks that a remote server can be reached and that the signed-in user can call it. PingServer
 * first pings the server's host. It then sends an authenticated GET to the server's
 * remote-environments route, using a client built from the current request's authorization
 * context. Every failure is logged and turned into an exception with a short message.
 */
using AutomationMachine.Data;
using AutomationMachine.Data.Configuration;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AM.Web.Services.Configuration;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AM.Web.Services.Servers
{
    public class AmServerService : IAmServerService
    {
        private readonly IAmServerConfigurationService _serverConfigurationService;
        private readonly ILogger _logger;

        public AmServerService(IAmServerConfigurationService serverConfigurationService,
            ILoggerFactory loggerFactory)
        {
            _serverConfigurationService = serverConfigurationService;
            _logger = loggerFactory.CreateLogger<AmServerService>();
        }
        private bool OnServerCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (sender is HttpWebRequest request)
            {
                var serverConfigurations = _serverConfigurationService.GetAmServers();

                bool serverFound = serverConfigurations.Any(
                    c => Uri.Compare(
                            c.Uri,
                            request.Address,
                            UriComponents.Host,
                            UriFormat.UriEscaped,
                            StringComparison.InvariantCultureIgnoreCase
                        ) == 0
                    );

                if (serverFound)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Completes without a value when the server answers with a success status and throws
        /// otherwise, so callers treat the absence of an exception as a passed check.
        /// </summary>
        public async Task PingServer(AmServer server, HttpContext httpContext)
        {
            try
            {
                // A failed ping stops the method before any HTTP call is made; the log entry
                // includes the server address, but the thrown message does not.
                HostPinger.Ping(
                    server.Uri.Host,
                    1024,
                    "loren ipsum"
                );
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unable to reach destination LoginAM server: " + server.Address);
                throw new Exception("Unable to reach destination LoginAM server");
            }
            // The token client is built from the incoming request's authorization data, so the
            // remote call is made on behalf of the logged-on user; the using block disposes it
            // when the call ends.
            var authContext = AmAuthorizationContext.FromHttpContext(httpContext);
            using (var tokenHttpClient = new TokenHttpClient(authContext))
            {
                string apiAddress = server.Url + "/" + AmRoutes.RemoteEnvironmentsAction;
                try
                {
                    var remoteEnvironmentResponse = await tokenHttpClient.GetAsync(apiAddress);
                    if(remoteEnvironmentResponse.IsSuccessStatusCode)
                        return;
                    // 401 and 403 get their own message, so a caller can tell a rejected user
                    // apart from any other failed status such as 404 or 500.
                    if(remoteEnvironmentResponse.StatusCode == HttpStatusCode.Forbidden
                    || remoteEnvironmentResponse.StatusCode == HttpStatusCode.Unauthorized)
                        throw new Exception("Unable to authenticate using logged on user");
                    throw new Exception("Unable to call endpoint on: "+apiAddress);
                }
                catch (Exception e)
                {
                    // The exceptions thrown just above also land here, so every failure is logged
                    // with the address and rethrown carrying only the original message; for a 403
                    // the caller sees "Unable to authenticate using logged on user".
                    _logger.LogError(e, "Error on sending ping request to: "+ apiAddress);
                    throw new Exception(e.Message);
                }
            }
        }
    }
}
