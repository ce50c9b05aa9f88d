/*
 * Extension methods that map the data layer's license edition, status and info onto the web
 * models. ToLicenseWebModel copies the plain fields one by one and routes Edition and Status
 * through the two enum mappers, so a change to either mapping shows up in every converted model.
 */
using AutomationMachine.Data.Licensing;

namespace AM.Web.Models.Licensing
{
    public static class WebLicensingConverter
    {
        public static LicenseWebEdition ToLicenseWebEdition(this Edition edition)
        {
            // Standard is the fallback for any Edition value the switch does not list, and
            // Edition.Standard also maps to it explicitly.
            var e = LicenseWebEdition.Standard;
            switch (edition)
            {
                case Edition.Enterprise:
                    e = LicenseWebEdition.Enterprise;
                    break;
                case Edition.Free:
                    e = LicenseWebEdition.Free;
                    break;
                case Edition.Professional:
                    e = LicenseWebEdition.Professional;
                    break;
                case Edition.Standard:
                    e = LicenseWebEdition.Standard;
                    break;
                case Edition.VSI:
                    e = LicenseWebEdition.VSI;
                    break;
            }

            return e;
        }

        public static LicenseWebStatus ToLicenseWebStatus(this LicenseStatus status)
        {
            // Invalid is the fallback for any LicenseStatus value the switch does not list.
            var e = LicenseWebStatus.Invalid;
            switch (status)
            {
                case LicenseStatus.Expired:
                    e = LicenseWebStatus.Expired;
                    break;
                // IncompleteLicenseData is reported as Expired rather than as a status of its own,
                // so web clients cannot tell the two apart.
                case LicenseStatus.IncompleteLicenseData:
                    e = LicenseWebStatus.Expired;
                    break;
                case LicenseStatus.NoLicense:
                    e = LicenseWebStatus.NoLicense;
                    break;
                case LicenseStatus.UnlicensedDomain:
                    e = LicenseWebStatus.UnlicensedDomain;
                    break;
                case LicenseStatus.Valid:
                    e = LicenseWebStatus.Valid;
                    break;

            }

            return e;
        }

        public static LicenseWebModel ToLicenseWebModel(this LicenseInfo licenseInfo)
        {

            // LicensedDomains is assigned by reference, so the model and licenseInfo share one
            // array; a null licenseInfo throws on the first property read.
            var model = new LicenseWebModel
            {
                LicensedDomains = licenseInfo.LicensedDomains,
                CreationDate = licenseInfo.CreationDate,
                Customer = licenseInfo.Customer,
                CustomerEmail = licenseInfo.CustomerEmail,
                Edition = licenseInfo.Edition.ToLicenseWebEdition(),
                ExpirationDate = licenseInfo.ExpirationDate,
                IsExpressLicense = licenseInfo.IsExpressLicense,
                IsGracePeriod = licenseInfo.IsGracePeriod,
                MaxComputers = licenseInfo.MaxComputers,
                MaxUserCount = licenseInfo.MaxUserCount,
                Status = licenseInfo.Status.ToLicenseWebStatus()
            };

            return model;
        }
    }
}
