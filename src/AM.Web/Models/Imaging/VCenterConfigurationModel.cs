/*
 * vCenter connection settings. The strings start empty except ImageLocation, which starts null,
 * and AcceptAllCertificates starts false.
 */
using System.ComponentModel.DataAnnotations;

namespace AM.Web.Models.Imaging
{
    public class VCenterConfigurationModel
    {
        public string ServiceAccount { get; set; } = string.Empty;
        public string ServiceAccountPassword { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
        public bool AcceptAllCertificates { get; set; }
        public string ImageLocation { get; set; }
    }
}
