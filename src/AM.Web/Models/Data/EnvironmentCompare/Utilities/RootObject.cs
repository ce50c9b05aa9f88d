/*
 * Top-level grouping node of a comparison view, never movable. ResolveCompareStates walks the tree
 * depth first and marks each node whose overall state is Unequal as Unequal through its hierarchy.
 * The root is set Equal only when every node reached is Equal.
 */
using System.Collections.Generic;
using System.Linq;

namespace AM.Web.Models.Data.EnvironmentCompare.Utilities
{
    public class RootObject : BaseCompareObject
    {
        public string Name { get; set; }

        public RootObject()
        {
            Movable = false;
        }

        /// <summary>
        /// Reads each node's SourceCompareState through GetOverallCompareState, so the nodes' own
        /// states need to be resolved before this runs.
        /// </summary>
        public void ResolveCompareStates()
        {
            bool equal = ResolveCompareStatesForChildren(CompareObjects);
            SourceCompareState = TargetCompareState = equal ? CompareState.Equal : CompareState.Unequal;
        }

        private static bool ResolveCompareStatesForChildren(IEnumerable<CompareObject> compareObjects)
        {
            var equal = true;
            foreach(var co in compareObjects)
            {
                if (co.CompareObjects.Any())
                {
                    // Children are handled before their parent, so a parent's overall state is
                    // read after its descendants have been marked.
                    equal &= ResolveCompareStatesForChildren(co.CompareObjects);
                }

                var compareState = co.GetOverallCompareState();

                if (compareState == CompareState.Unequal)
                {
                    co.SetCompareStateForHierarchy(CompareState.Unequal);
                }

                if (compareState != CompareState.Equal)
                {
                    equal = false;
                }
            }

            return equal;
        }
    }
}
