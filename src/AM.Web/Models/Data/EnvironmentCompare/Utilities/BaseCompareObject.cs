/*
 * Shared base for comparison tree nodes: a child list that starts empty, a movable flag, and one
 * compare state for each side of the comparison.
 */
using System.Collections.Generic;

namespace AM.Web.Models.Data.EnvironmentCompare.Utilities
{
    public class BaseCompareObject
    {
        public BaseCompareObject()
        {
            CompareObjects = new List<CompareObject>();
        }

        public bool Movable { get; set; }
        public List<CompareObject> CompareObjects { get; set; }
        public CompareState SourceCompareState { get; set; }
        public CompareState TargetCompareState { get; set; }
    }
}
