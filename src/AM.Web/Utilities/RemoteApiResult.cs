/*
 * Pairs a remote API's result value with an error message; HttpClientUtilities.GetResponse fills
 * one from a response.
 */
namespace AM.Web.Utilities
{
    public class RemoteApiResult<T>
    {
        public T Result { get; set; }

        public string ErrorMessage { get; set; }
    }
}
