/*
 * Hooks a process-wide server certificate check into ServicePointManager when the service is
 * constructed. For HttpWebRequest senders whose path starts with /api/ or /progressHub, the result
 * depends only on whether the request's host matches a configured AM server. Every other
 * connection passes only when there are no SSL policy errors.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using AM.Web.Services.Configuration;
using Microsoft.Extensions.Logging;

namespace AM.Web.Services.Certificates
{
    public class CertificateValidationService : ICertificateValidationService
    {
        private readonly IAmServerConfigurationService _serverConfigurationService;

        private ILogger _logger;

        public CertificateValidationService(IAmServerConfigurationService serverConfigurationService, ILoggerFactory loggerFactory)
        {
            // An idle time of 0 releases idle connections at once instead of keeping them for
            // reuse. This setting and the callback are global to the process, and each
            // construction adds one more handler.
            ServicePointManager.MaxServicePointIdleTime = 0;

            _serverConfigurationService = serverConfigurationService;
            _logger = loggerFactory.CreateLogger<CertificateValidationService>();
            ServicePointManager.ServerCertificateValidationCallback += OnServerCertificateValidationCallback;
        }

        private bool OnServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            HttpWebRequest request = sender as HttpWebRequest;

            if (request != null)
            {
                _logger.LogInformation($"{request.Host} server's certificate is not valid.");

                if (request.RequestUri.AbsolutePath.StartsWith("/api/", StringComparison.InvariantCultureIgnoreCase)
                    || request.RequestUri.AbsolutePath.StartsWith("/progressHub", StringComparison.InvariantCultureIgnoreCase))
                {
                    return ValidateAmServerCertificate(request.Address);
                }
            }

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private bool ValidateAmServerCertificate(Uri requestUri)
        {
            var servers = _serverConfigurationService.GetAmServers();
            bool isAmServer = servers.Any(c => Uri.Compare(c.Uri, requestUri, UriComponents.Host, UriFormat.UriEscaped, StringComparison.InvariantCultureIgnoreCase) == 0);

            if (isAmServer)
            {
                _logger.LogInformation($"{requestUri.Host} server is in trusted AM servers list. Proceed to the server.");
                return true;
            }

            return false;
        }
    }
}
