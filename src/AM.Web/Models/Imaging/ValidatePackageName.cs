/*
 * A package name to validate, with its package Id.
 */
namespace AM.Web.Models.Imaging
{
    public class ValidatePackageName
    {
        public string Name { get; set; }
        public string PackageId { get; set; }
    }
}
