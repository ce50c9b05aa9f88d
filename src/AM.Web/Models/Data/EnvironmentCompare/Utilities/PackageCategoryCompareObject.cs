/*
 * Comparison node for a package category, whose state comes from its packages as well as its
 * version, and which never pushes hierarchy states down to its children. The Lost and Found
 * factory builds a category with an empty id that is Equal on both sides and shares one
 * placeholder version.
 */
using System;
using System.Linq;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Data.EnvironmentCompare.Utilities
{
    public class PackageCategoryCompareObject : CompareObject
    {
        public PackageCategoryCompareObject(string name) : base(name)
        {
            ObjectType = ObjectType.PackageCategory;
        }

        public static PackageCategoryCompareObject GetLostAndFoundCategory()
        {
            var lostAndFoundCategory = new PackageCategoryCompareObject("Lost and Found")
            {
                Id = Guid.Empty,
                SourceCompareState = CompareState.Equal,
                TargetCompareState = CompareState.Equal
            };

            // The same placeholder instance is assigned to both sides.
            var placeHolderVersion = GetPlaceholderVersionForCategory();
            lostAndFoundCategory.SourceObjectInfo.Version = placeHolderVersion;
            lostAndFoundCategory.TargetObjectInfo.Version = placeHolderVersion;

            return lostAndFoundCategory;
        }

        public static AMVersion GetPlaceholderVersionForCategory()
        {
            return new AMVersion(1, "cat");
        }


        public override void ResolveCompareStates()
        {
            base.ResolveCompareStates();

            // Only children of the same type, that is nested categories, are resolved here; this
            // method does not resolve package children again.
            foreach (var co in CompareObjects.Where(co => co.ObjectType == ObjectType))
            {
                co.ResolveCompareStates();
            }

            // A category present on only one side keeps the Missing or SingleInstance states set
            // by the base call.
            if (!ObjectExistsInBothDomains())
            {
                return;
            }

            // For a category on both sides, its own version result is overwritten: it is Equal
            // only when every package child has an Equal source state, which includes having no
            // packages at all.
            var allPackagesEqual = CompareObjects.Where(co => co.ObjectType == ObjectType.Package)
                .All(co => co.SourceCompareState == CompareState.Equal);

            if (allPackagesEqual)
            {   
                SourceCompareState = CompareState.Equal;
                TargetCompareState = CompareState.Equal;
            }
            else
            {
                SourceCompareState = CompareState.Unequal;
                TargetCompareState = CompareState.Unequal;
            }
        }

        protected override bool ShouldSetStateForChildren()
        {
            return false;
        }
    }
}
