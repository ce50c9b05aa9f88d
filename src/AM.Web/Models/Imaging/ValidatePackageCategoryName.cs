/*
 * A package category name to validate, with its category Id.
 */
namespace AM.Web.Models.Imaging
{
    public class ValidatePackageCategoryName
    {
        public string Name { get; set; }
        public string CategoryId { get; set; }
    }
}
