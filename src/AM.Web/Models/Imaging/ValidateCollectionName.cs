/*
 * A collection name to validate, with a recipe Id as context.
 */
namespace AM.Web.Models.Imaging
{
    public class ValidateCollectionName
    {
        public string Name { get; set; }
        public string RecipeId { get; set; }
    }
}
