/*
 * Checks the credentials in an image-creation configuration. The domain service account is
 * verified against the domain on a thread-pool thread. The local administrator pair is only
 * checked for consistency: it counts as valid when both fields are filled in or both are empty.
 */
using System.Threading.Tasks;
using AM.Web.Models.Imaging;
using AM.Web.Utilities;

namespace AM.Web.Services.Imaging
{
    public class CredentialsValidationService : ICredentialsValidationService
    {
        public async Task<CredentialsValidationResult> TestCredentials(ImageCreationConfigurationModel credentialsModel)
        {
            var result = new CredentialsValidationResult();
            result.IsAdAccountValid = await Task.Run(
                () =>
                    WindowsAccount.ValidateUserAccountCredentials(
                        credentialsModel.DomainFqdn,
                        credentialsModel.ServiceAccount,
                        credentialsModel.ServiceAccountPassword));

            // Examples: account "admin" with an empty password gives false; account and password
            // both empty gives true; account and password both set gives true.
            result.IsLocalAccountValid = !string.IsNullOrEmpty(credentialsModel.LocalAdminAccount) &&
                                         !string.IsNullOrEmpty(credentialsModel.LocalAdminPassword) ||
                                         string.IsNullOrEmpty(credentialsModel.LocalAdminAccount) &&
                                         string.IsNullOrEmpty(credentialsModel.LocalAdminPassword);

            return result;
        }
    }
}
