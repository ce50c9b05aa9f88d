/*
 * License editions, with Free as the enum's zero default.
 */
namespace AM.Web.Models.Licensing
{
    public enum LicenseWebEdition
    {
        Free,
        Standard,
        Professional,
        Enterprise,
        VSI
    }
}
