/*
 * Comparison node for one entity, holding name and version info for each side.
 * ResolveCompareStates derives the states of both sides from the two versions.
 * GetOverallCompareState folds in the children recursively. SetCompareStateForHierarchy pushes a
 * state down the tree, and subclasses can stop that by overriding ShouldSetStateForChildren.
 */
using System;
using System.Linq;

namespace AM.Web.Models.Data.EnvironmentCompare.Utilities
{
    public class CompareObject : BaseCompareObject
    {
        public Guid Id { get; set; }
        public ObjectType ObjectType { get; set; }
        public ObjectInfo SourceObjectInfo { get; set; }
        public ObjectInfo TargetObjectInfo { get; set; }

        /// <summary>
        /// Both sides start with the same name and a fresh version object, and the node is movable
        /// by default.
        /// </summary>
        public CompareObject(string name)
        {
            SourceObjectInfo = new ObjectInfo{Name = name};
            TargetObjectInfo = new ObjectInfo{Name = name};
            Movable = true;
        }

        public virtual void ResolveCompareStates()
        {
            // An empty version marks that side as lacking the object. Source is checked first, so
            // when both versions are empty the source becomes Missing and the target
            // SingleInstance.
            if (SourceObjectInfo.Version.IsEmpty())
            {
                SourceCompareState = CompareState.Missing;
                TargetCompareState = CompareState.SingleInstance;
                return;
            }

            if (TargetObjectInfo.Version.IsEmpty())
            {
                SourceCompareState = CompareState.SingleInstance;
                TargetCompareState = CompareState.Missing;
                return;
            }

            // With both sides present, only version equality decides: equal versions give Equal on
            // both sides, and any difference gives Unequal on both.
            if (SourceObjectInfo.Version.Equals(TargetObjectInfo.Version))
            {
                TargetCompareState = SourceCompareState = CompareState.Equal;
            }
            else
            {
                TargetCompareState = SourceCompareState = CompareState.Unequal;
            }
        }

        /// <summary>
        /// Gets an overall compare state for this object, based on all children objects and current objects source state.
        /// Does not consider the target compare state.
        /// </summary>
        /// <returns></returns>
        public CompareState GetOverallCompareState()
        {
            // All is true on an empty list, so a leaf is Equal exactly when its source state is
            // Equal; a Missing or SingleInstance source counts as Unequal.
            bool childrenEqual = CompareObjects.All(co => co.GetOverallCompareState() == CompareState.Equal);
            if (!(childrenEqual && SourceCompareState == CompareState.Equal))
            {
                return CompareState.Unequal;
            }

            return CompareState.Equal;

        }

        internal void SetCompareStateForHierarchy(CompareState compareState)
        {
            // Only nodes present on both sides take the new state; other nodes keep their own
            // states, but their children are still visited unless the override stops it.
            if (ObjectExistsInBothDomains())
            {
                SourceCompareState = compareState;
                TargetCompareState = compareState;
            }

            if (!ShouldSetStateForChildren())
            {
                return;
            }

            CompareObjects.ForEach(co => { co.SetCompareStateForHierarchy(compareState); });
        }

        protected virtual bool ShouldSetStateForChildren()
        {
            return true;
        }

        protected bool ObjectExistsInBothDomains()
        {
            // True only when each side is either Equal or Unequal.
            return (SourceCompareState == CompareState.Equal || SourceCompareState == CompareState.Unequal)
                && (TargetCompareState == CompareState.Equal || TargetCompareState == CompareState.Unequal);
        }
    }
}
