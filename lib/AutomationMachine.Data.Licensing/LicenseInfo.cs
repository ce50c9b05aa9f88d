/*
 * Describes a license: its edition, its status, the customer, dates, the domains it covers, and
 * its limits on computers and users.
 */
using System;

namespace AutomationMachine.Data.Licensing
{
    /// <summary>
    /// An unset Edition holds Enterprise, the first member with value zero.
    /// </summary>
    public enum Edition
    {
        Enterprise,
        Free,
        Professional,
        Standard,
        VSI
    }

    /// <summary>
    /// An unset LicenseStatus holds Expired, the first member, not NoLicense.
    /// </summary>
    public enum LicenseStatus
    {
        Expired,
        IncompleteLicenseData,
        Invalid,
        NoLicense,
        UnlicensedDomain,
        Valid
    }

    public class LicenseInfo
    {
        public string[] LicensedDomains { get; set; }
        public DateTime CreationDate { get; set; }
        public string Customer { get; set; }
        public string CustomerEmail { get; set; }
        public Edition Edition { get; set; }
        public DateTime ExpirationDate { get; set; }
        public bool IsExpressLicense { get; set; }
        public bool IsGracePeriod { get; set; }
        public int MaxComputers { get; set; }
        public int MaxUserCount { get; set; }
        public LicenseStatus Status { get; set; }
    }
}
