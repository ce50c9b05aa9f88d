/*
 * An outbound copy of vCenter settings. FromVCenterConfigurationModel blanks the password and
 * copies the server, certificate flag and image location. It sets IsServiceAccountPasswordSet for
 * any non-empty password.
 */
namespace AM.Web.Models.Imaging
{
    public class VCenterConfigurationDto : VCenterConfigurationModel
    {
        public bool IsServiceAccountPasswordSet { get; set; }
        public static VCenterConfigurationDto FromVCenterConfigurationModel(VCenterConfigurationModel model)
        {
            return new VCenterConfigurationDto
            {
                ServiceAccount = model.ServiceAccount,
                ServiceAccountPassword = string.Empty,
                Server = model.Server,
                AcceptAllCertificates = model.AcceptAllCertificates,
                ImageLocation = model.ImageLocation,
                IsServiceAccountPasswordSet = !string.IsNullOrEmpty(model.ServiceAccountPassword)
            };
        }
    }
}
