using System.Net;
using System.Net.Http;
using System.Security.Authentication;

namespace AM.Web.Utilities
{
    using System;
    using System.Threading.Tasks;

    public class HttpClientUtilities
    {
        public static async Task ValidateResponse(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    throw new AuthenticationException("Token authentication failed at remote server.");
                case HttpStatusCode.Forbidden:
                    throw new UnauthorizedAccessException("Current user is not authorized to manage the remote server.");
                default:
                    var errorMessage = await response.Content.ReadAsStringAsync();
                    throw new Exception(errorMessage);
            }
        }
    }
}
