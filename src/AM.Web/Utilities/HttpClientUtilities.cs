/*
 * Turns HTTP responses from another server's remote API into outcomes. ValidateResponse throws on
 * any failure status: 401 and 403 map to specific exception types, and every other code uses the
 * body text as the message. GetResponse reads the body and either deserializes it into a
 * RemoteApiResult or, on failure, returns one that carries only an error message.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;

namespace AM.Web.Utilities
{
    using System;
    using System.Threading.Tasks;

    public static class HttpClientUtilities
    {
        public static async Task ValidateResponse(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // Reached only for non-success codes, because success returns above.
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    throw new AuthenticationException("Token authentication failed at remote server.");
                case HttpStatusCode.Forbidden:
                    throw new UnauthorizedAccessException("Current user is not authorized to manage the remote server.");
                default:
                    // Any other failure status throws a general Exception whose message is the raw
                    // body, which may be empty.
                    var errorMessage = await response.Content.ReadAsStringAsync();
                    throw new Exception(errorMessage);
            }
        }

        /// <summary>
        /// Reads the result that another AM server's remote API wrapped in its response
        /// </summary>
        public static async Task<RemoteApiResult<T>> GetResponse<T>(this HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 500 response with an empty body gives ErrorMessage "Internal Server
                // Error" from the reason phrase, and Result stays at default(T).
                return new RemoteApiResult<T> { ErrorMessage = string.IsNullOrEmpty(content) ? response.ReasonPhrase : content };
            }

            // On success the body must be JSON with Result and ErrorMessage members, matching
            // RemoteApiResult.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<RemoteApiResult<T>>(content);
        }
    }
}
