/*
 * Carries only the name for a package category save request.
 */
namespace AM.Web.Models.Packages
{
    public class SavePackageCategoryRequestDto
    {
        public string Name { get; set; }
    }
}
