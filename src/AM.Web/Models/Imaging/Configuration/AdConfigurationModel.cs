/*
 * Active Directory settings with Display labels for forms: the service account user and password,
 * the root OU and the domain FQDN. AdConfigurationDto extends this class.
 */
using System.ComponentModel.DataAnnotations;

namespace AM.Web.Models.Imaging.Configuration
{
    public class AdConfigurationModel
    {
        [Display(Name = "Service Account Username")]
        public string ServiceAccount { get; set; }

        [Display(Name = "Service Account Password")]
        public string ServiceAccountPassword { get; set; }

        [Display(Name = "Root OU")]
        public string RootOu { get; set; }

        [Display(Name = "Fully Qualified Domain Name")]
        public string DomainFqdn { get; set; }
    }
}
