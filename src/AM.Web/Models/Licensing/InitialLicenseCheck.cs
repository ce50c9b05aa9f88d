/*
 * Holds the first license check's outcome; a new instance reads as a valid license outside any
 * grace period, with duration 0 and an empty message.
 */
namespace AM.Web.Models.Licensing
{
    public class InitialLicenseCheck
    {
        public bool IsGracePeriod { get; set; }

        public int GracePeriodDuration { get; set; }

        public bool IsInvalidLicense { get; set; }

        public string LicensingMessage { get; set; }

        public InitialLicenseCheck()
        {
            IsInvalidLicense = false;
            IsGracePeriod = false;
            LicensingMessage = string.Empty;
        }
    }
}
