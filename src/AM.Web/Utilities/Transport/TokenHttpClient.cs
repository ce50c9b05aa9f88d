/*
 * Wraps an HttpClient whose Authorization header carries a bearer JWT built from an
 * AmAuthorizationContext. The token is created once in the constructor through TokenUtilities and
 * written to a string, so every request from an instance carries the same token. GetAsync and
 * PostAsync pass straight to the inner client; the object overload serializes its body to JSON
 * first. Dispose releases the inner client.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AM.Web.Utilities.Startup.Authorization;
using Newtonsoft.Json;

namespace AM.Web.Utilities.Transport {
    public class TokenHttpClient : IDisposable {
        protected AmAuthorizationContext AuthorizationContext;

        protected HttpClient HttpClient;

        /// <summary>
        /// Leaves both fields unset; a derived class must set AuthorizationContext before calling
        /// GetJwtHttpClient, since the token is built from it.
        /// </summary>
        protected TokenHttpClient() { }

        public TokenHttpClient(AmAuthorizationContext authorizationContext) {
            AuthorizationContext = authorizationContext;
            HttpClient = GetJwtHttpClient();
        }

        /// <summary>
        /// Chains to the other constructor first, so the HttpClient exists before its timeout is
        /// set and no request has been sent yet.
        /// </summary>
        public TokenHttpClient(AmAuthorizationContext authorizationContext, TimeSpan timeout) : this(authorizationContext) {
            HttpClient.Timeout = timeout;
        }

        public Task<HttpResponseMessage> GetAsync(string url) {
            return HttpClient.GetAsync(url);
        }

        public Task<HttpResponseMessage> PostAsync(string url, object body) {
            HttpContent httpContent = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            return HttpClient.PostAsync(url, httpContent);
        }

        public Task<HttpResponseMessage> PostAsync(string url, HttpContent content) {
            return HttpClient.PostAsync(url, content);
        }

        protected HttpClient GetJwtHttpClient() {
            JwtSecurityToken jwtSecurityToken = CreateSecurityToken();

            var httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                    jwtSecurityToken.WriteTokenToString());

            return httpClient;
        }

        protected JwtSecurityToken CreateSecurityToken() {
            return TokenUtilities.CreateSecurityToken(AuthorizationContext);
        }

        public void Dispose() {
            HttpClient?.Dispose();
        }
    }
}
