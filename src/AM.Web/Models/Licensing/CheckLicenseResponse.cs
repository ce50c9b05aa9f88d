/*
 * Carries a license check result, starting as Valid with an empty message until a caller sets
 * otherwise.
 */
namespace AM.Web.Models.Licensing
{
    public class CheckLicenseResponse
    {
        public LicenseWebStatus Status { get; set; }

        public string LicensingMessage { get; set; }

        public CheckLicenseResponse()
        {
            Status = LicenseWebStatus.Valid;
            LicensingMessage = string.Empty;
        }
    }
}
