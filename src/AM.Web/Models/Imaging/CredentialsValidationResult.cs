/*
 * Separate validity flags for an AD account and a local account.
 */
namespace AM.Web.Models.Imaging
{
    public class CredentialsValidationResult
    {
        public bool IsAdAccountValid { get; set; }
        public bool IsLocalAccountValid { get; set; }
    }

}
