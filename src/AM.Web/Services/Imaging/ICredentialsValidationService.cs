using System.Threading.Tasks;
using AM.Web.Models.Imaging;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Tests provided Active Directory credentials and package distribution point credentials.
    /// </summary>
    public interface ICredentialsValidationService
    {
        /// <summary>
        /// Both credential sets arrive in one ImageCreationConfigurationModel, and the outcome
        /// comes back as a single result object.
        /// </summary>
        Task<CredentialsValidationResult> TestCredentials(ImageCreationConfigurationModel credentialsModel);
    }
}
