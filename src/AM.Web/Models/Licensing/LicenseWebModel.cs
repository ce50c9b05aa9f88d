/*
 * Flat, web-facing view of a license: seat limits, customer details, licensed domains, dates,
 * status, edition and the grace-period and express flags, filled by ToLicenseWebModel in
 * WebLicensingConverter.
 */
using System;

namespace AM.Web.Models.Licensing
{
    public class LicenseWebModel
    {
        public int MaxComputers { get; set; }
        public int MaxUserCount { get; set; }
        public string Customer { get; set; }
        public string CustomerEmail { get; set; }
        public string[] LicensedDomains { get; set; }
        public DateTime ExpirationDate { get; set; }
        public DateTime CreationDate { get; set; }
        public LicenseWebStatus Status { get; set; }
        public bool IsExpressLicense { get; set; }
        public bool IsGracePeriod { get; set; }
        public LicenseWebEdition Edition { get; set; }
    }
}
