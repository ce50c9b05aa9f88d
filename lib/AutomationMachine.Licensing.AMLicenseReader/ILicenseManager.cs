/*
 * Licence operations: reading the installed licence or a given file, checking it, and installing a
 * new file.
 */
using AutomationMachine.Data.Licensing;

namespace AutomationMachine.Licensing.AMLicenseReader
{
    public interface ILicenseManager
    {
        LicenseInfo GetCurrentLicense();
        int GetCurrentGracePeriod();
        void CheckLicense();
        void ApplyLicense(string filePath);
        LicenseInfo ReadLicense(string filePath);
    }
}
