/*
 * Kinds of entity, with Unknown first as the zero default.
 */
namespace AM.Web.Models.Data.Update
{
    public enum EntityType 
    {
        Unknown,
        PackageCategory,
        Package,
        Layer,
        Collection
    }
}
