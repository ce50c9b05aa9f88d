/*
 * Comparison node for a collection; it opts out of pushing states down, so
 * SetCompareStateForHierarchy stops at the collection itself.
 */
namespace AM.Web.Models.Data.EnvironmentCompare.Utilities
{
    public class CollectionCompareObject : CompareObject
    {
        public CollectionCompareObject(string name) : base(name)
        {
            ObjectType = ObjectType.Collection;
        }

        protected override bool ShouldSetStateForChildren()
        {
            return false;
        }
    }
}
