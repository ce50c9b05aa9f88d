/*
 * Adds file download with progress reporting to the token-carrying HTTP client. Each DownloadAsync
 * call builds a fresh WebClient with its own bearer token and subscribes a local handler that
 * forwards WebClient progress percentages to the caller's IProgress. It then awaits the download
 * and reports a completed entry at 100. The handler is removed in a finally block, so it is
 * detached whether the download succeeds or throws.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data.Threading;

namespace AM.Web.Utilities.Transport {
    public class TokenWebClient : TokenHttpClient {
        private delegate void ProgressChangeHandler(object sender, DownloadProgressChangedEventArgs args, IProgress<IProgressInfo> progress);

        /// <summary>
        /// Runs the protected parameterless base constructor, then sets the context before building
        /// the HttpClient, because the token is created from AuthorizationContext.
        /// </summary>
        public TokenWebClient(AmAuthorizationContext authorizationContext) {
            AuthorizationContext = authorizationContext;
            HttpClient = GetJwtHttpClient();
        }

        private WebClient GetJwtWebClient() {
            JwtSecurityToken jwtSecurityToken = CreateSecurityToken();

            var client = new WebClient();

            client.Headers.Add(
                HttpRequestHeader.Authorization,
                new AuthenticationHeaderValue("Bearer", jwtSecurityToken.WriteTokenToString()).ToString());

            return client;
        }

        public async Task DownloadAsync(string url, string fileName, IProgress<IProgressInfo> progress) {
            using WebClient webClient = GetJwtWebClient();

            ProgressChangeHandler downloadProgressHandler = WebClientOnDownloadProgressChanged;

            // This local function adapts the three-argument delegate to the event's two-argument
            // signature and captures progress, so progress must not be null.
            void DownloadProgressHandler(object sender, DownloadProgressChangedEventArgs args) {
                downloadProgressHandler(sender, args, progress);
            }

            try {
                webClient.DownloadProgressChanged += DownloadProgressHandler;

                await webClient.DownloadFileTaskAsync(url, fileName);

                progress.Report(new ProgressInfo {
                    Text = "Downloading files...",
                    Progress = 100,
                    Completed = true
                });
            }
            finally {
                webClient.DownloadProgressChanged -= DownloadProgressHandler;
            }
        }

        private void WebClientOnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs args,
                                                        IProgress<IProgressInfo> progress) {
            progress.Report(new ProgressInfo {
                Text = "Downloading files...",
                Progress = args.ProgressPercentage
            });
        }
    }
}
