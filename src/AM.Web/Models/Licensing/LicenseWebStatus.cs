/*
 * License states, with NoLicense as the enum's zero default.
 */
namespace AM.Web.Models.Licensing
{
    public enum LicenseWebStatus
    {
        NoLicense,
        Invalid,
        Expired,
        UnlicensedDomain,
        Valid
    }
}
