/*
 * An outbound copy of an AD configuration that never carries the password.
 * FromAdConfigurationModel blanks the password and records only whether one was present.
 */
namespace AM.Web.Models.Imaging.Configuration
{
    public class AdConfigurationDto : AdConfigurationModel
    {
        public bool IsServiceAccountPasswordSet { get; set; }
        /// <summary>
        /// Any non-empty password counts as set, even a single space.
        /// </summary>
        public static AdConfigurationDto FromAdConfigurationModel(AdConfigurationModel model)
        {
            return new AdConfigurationDto
            {
                ServiceAccount = model.ServiceAccount,
                ServiceAccountPassword = string.Empty,
                RootOu = model.RootOu,
                DomainFqdn = model.DomainFqdn,
                IsServiceAccountPasswordSet = !string.IsNullOrEmpty(model.ServiceAccountPassword)
            };
        }
    }
}
