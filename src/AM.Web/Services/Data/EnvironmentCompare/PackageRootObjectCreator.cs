/*
 * Builds a two-level comparison of packages between a source and a target environment, under a
 * root named "Packages". Packages and package categories are read from both sides and merged by
 * Id, keeping the source copy where both have one. Packages are attached to their categories, with
 * uncategorised ones going to a pseudo category whose Id is Guid.Empty. Each node is then filled
 * with source and target details and its state resolved. Finally the categories are nested by
 * parent, and their states are resolved again so that parents reflect their filled children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Models.Data.EnvironmentCompare.Infrastructure;
using AM.Web.Models.Data.EnvironmentCompare.Utilities;
using AutomationMachine.Data.Domain.Models.Lightweight;

namespace AM.Web.Services.Data.EnvironmentCompare
{
    public class PackageRootObjectCreator : IComparisonRootObjectCreator
    {
        /// <summary>
        /// Both environments are queried through this pair for every lookup below.
        /// </summary>
        private readonly EnvironmentComparePair _environmentComparePair;

        public PackageRootObjectCreator(EnvironmentComparePair environmentComparePair)
        {
            _environmentComparePair = environmentComparePair;
        }

        public async Task<RootObject> GetRootObject()
        {
            var packageRootObject = new RootObject
            {
                Name = "Packages"
            };

            // Children are added first, then ResolveCompareStates runs on the completed root.
            packageRootObject.CompareObjects.AddRange(await GetComparedPackages());
            packageRootObject.ResolveCompareStates();

            return packageRootObject;
        }

        private async Task<IEnumerable<CompareObject>> GetComparedPackages()
        {
            var combinedAmPackageCategories = await GetCombinedAmPackageCategories();

            // Names come from the merged objects, so a category present on both sides takes its
            // source name here.
            var packageCategoryCompareObjects = combinedAmPackageCategories.Select(amc => new PackageCategoryCompareObject(amc.Name)
            {
                Id = amc.Id
            }).ToList();

            // Add special case Lost and Found category that doesn't actually exist in database but it is a bit saner
            // to have packages without category under this new pseudo category because it cannot be null and *any*
            // reference to empty Guid object will result in NullReferenceException.
            packageCategoryCompareObjects.Add(PackageCategoryCompareObject.GetLostAndFoundCategory());

            var combinedAmPackages = await GetCombinedAmPackages();

            var packageCompareObjects = combinedAmPackages.Select(amp => new CompareObject(amp.Name)
            {
                Id = amp.Id,
                ObjectType = ObjectType.Package
            }).ToList();

            // Packages must be attached before the category hierarchy is built, because the later
            // nesting moves these same category objects.
            AssignPackagesToCategories(packageCategoryCompareObjects, packageCompareObjects, combinedAmPackages);


            MapDifferencesBetweenCategories(packageCategoryCompareObjects);
            MapDifferences(packageCompareObjects);
            
            

            // This call removes the top-level categories from packageCategoryCompareObjects while
            // building the nested result.
            var resolvedAmPackageCategories = ResolveRelationships(combinedAmPackageCategories, packageCategoryCompareObjects);

            // Category states are resolved a second time, now that packages and child categories
            // are attached.
            ResolveCompareStatesForCategories(resolvedAmPackageCategories);

            return resolvedAmPackageCategories;
        }

        /// <summary>
        /// The lost &amp; found category is skipped because Guid.Empty never names a real category.
        /// </summary>
        private static void ResolveCompareStatesForCategories(IEnumerable<PackageCategoryCompareObject> packageCategoryCompareObjects)
        {
            // Resolve each category's compare state based on the packages it contains *exept* the special-case lost & found category.
            foreach (var pc in packageCategoryCompareObjects.Where(pc => pc.Id != Guid.Empty))
            {
                pc.ResolveCompareStates();
            }
        }

        private void MapDifferencesBetweenCategories(List<PackageCategoryCompareObject> packageCategoryCompareObjects)
        {
            foreach (var pc in packageCategoryCompareObjects)
            {
                // A null result means the category is missing in that environment, and that side's
                // info is left unset.
                var sourcePc = _environmentComparePair.Source.GetPackageCategory(pc.Id);

                if (sourcePc != null)
                {
                    pc.SourceObjectInfo.Name = sourcePc.Name;
                    // Categories carry no version of their own, so a placeholder from
                    // PackageCategoryCompareObject fills the slot.
                    pc.SourceObjectInfo.Version = PackageCategoryCompareObject.GetPlaceholderVersionForCategory();
                }

                var targetPc = _environmentComparePair.Target.GetPackageCategory(pc.Id);

                if (targetPc != null)
                {
                    pc.TargetObjectInfo.Name = targetPc.Name;
                    pc.TargetObjectInfo.Version = PackageCategoryCompareObject.GetPlaceholderVersionForCategory();
                }

                pc.ResolveCompareStates();
            } 
        }

        private void MapDifferences(IEnumerable<CompareObject> packageCompareObjects)
        {
            foreach (var p in packageCompareObjects)
            {
                // Name, Version and Locked are copied only from an environment that has the
                // package.
                var sourcePackage = _environmentComparePair.Source.GetPackage(p.Id);

                if (sourcePackage != null)
                {
                    p.SourceObjectInfo.Name = sourcePackage.Name;
                    p.SourceObjectInfo.Version = sourcePackage.Version;
                    p.SourceObjectInfo.Locked = sourcePackage.Locked;
                }

                var targetPackage = _environmentComparePair.Target.GetPackage(p.Id);

                if (targetPackage != null)
                {
                    p.TargetObjectInfo.Name = targetPackage.Name;
                    p.TargetObjectInfo.Version = targetPackage.Version;
                    p.TargetObjectInfo.Locked = targetPackage.Locked;
                }

                p.ResolveCompareStates();
            }
        }

        /// <summary>
        /// Returns lost &amp; found first, then each category whose Parent is null, in merged
        /// order, with descendants nested under them. For example, A (root), B (parent A) and C
        /// (parent B) give [LostAndFound, A], where A holds B and B holds C.
        /// </summary>
        private static List<PackageCategoryCompareObject> ResolveRelationships(List<AmLightweightObject> combinedAmPackageCategories,
            List<PackageCategoryCompareObject> packageCategoryCompareObjects)
        {
            var resolvedCompareObjects = new List<PackageCategoryCompareObject>();

            // Adding this first places the pseudo category at the head of the result.
            SpecialCaseLostAndFoundCategory(packageCategoryCompareObjects, resolvedCompareObjects);

            foreach (var amPackageCategory in combinedAmPackageCategories.Where(c => c.Parent == null))
            {
                var compareObject = packageCategoryCompareObjects.FirstOrDefault(c => c.Id == amPackageCategory.Id);

                resolvedCompareObjects.Add(compareObject);

                packageCategoryCompareObjects.Remove(compareObject);
            }

            foreach (var resolvedCompareObject in resolvedCompareObjects)
            {
                AssignChildCompareObjects(resolvedCompareObject, combinedAmPackageCategories, packageCategoryCompareObjects);
            }
            
            return resolvedCompareObjects;
        }

        private static void SpecialCaseLostAndFoundCategory(IEnumerable<PackageCategoryCompareObject> packageCategoryCompareObjects, List<PackageCategoryCompareObject> resolvedCompareObjects)
        {
            // Throws ArgumentException if the pseudo category was not added before this call.
            var lostAndFound = packageCategoryCompareObjects.FirstOrDefault(pc => pc.Id == Guid.Empty);
           
            if (lostAndFound == null)
            {
                throw new ArgumentException("Lost and found category couldn't be found during environment comparison.");
            }

            resolvedCompareObjects.Add(lostAndFound);
        }

        private static void AssignChildCompareObjects(CompareObject resolvedCompareObject, List<AmLightweightObject> combinedAmPackageCategories, 
            List<PackageCategoryCompareObject> packageCategoryCompareObjects)
        {
            // Children are found through the Parent of the merged lightweight objects, not through
            // the compare objects.
            var packageCategoryChildren = combinedAmPackageCategories.Where(c => c.Parent != null && c.Parent.Id == resolvedCompareObject.Id).ToList();

            // A category with no children ends this branch of the recursion.
            if (!packageCategoryChildren.Any()) return;

            foreach (var childPackageCategory in packageCategoryChildren)
            {
                var childCompareObject = packageCategoryCompareObjects.FirstOrDefault(c => c.Id == childPackageCategory.Id);

                if (childCompareObject != null)
                {
                    resolvedCompareObject.CompareObjects.Add(childCompareObject);

                    // Depth-first: each child's subtree is completed before its next sibling is
                    // handled.
                    AssignChildCompareObjects(childCompareObject, combinedAmPackageCategories, packageCategoryCompareObjects);
                }
            }
        }

        private static void AssignPackagesToCategories(List<PackageCategoryCompareObject> packageCategoryCompareObjects, List<CompareObject> packageCompareObjects, IEnumerable<AmLightweightObject> combinedAmPackages)
        {
            foreach (var amPackage in combinedAmPackages)
            {
                // A package with no parent is routed to lost & found through Guid.Empty.
                var packageCategoryId = amPackage.Parent?.Id ?? Guid.Empty;

                var packageId = amPackage.Id;

                var packageCompareObjectForCurrentPackage = packageCompareObjects.FirstOrDefault(p => p.Id == packageId);

                var packageCategoryCompareObjectForCurrentPackage = packageCategoryCompareObjects.FirstOrDefault( pc => pc.Id == packageCategoryId);

                // If the parent category is not among the merged categories, the package is
                // attached nowhere.
                packageCategoryCompareObjectForCurrentPackage?.CompareObjects.Add(packageCompareObjectForCurrentPackage);
            }
        }

        private async Task<List<AmLightweightObject>> GetCombinedAmPackages()
        {
            // Task.Run moves each blocking read off the calling thread; the two awaits run one
            // after the other, source first.
            var sourcePackages = await Task.Run(() => _environmentComparePair.Source.GetPackages());
            var targetPackages = await Task.Run(() => _environmentComparePair.Target.GetPackages());

            var combinedPackages = new List<AmLightweightObject>(sourcePackages);

            // Union by Id: source {1,2} and target {2,3} give {1, 2 from source, 3}. Each target
            // item is checked against every source item.
            combinedPackages.AddRange(targetPackages.Where(tp => sourcePackages.All(sp => sp.Id != tp.Id)));

            return combinedPackages;
        }

        private async Task<List<AmLightweightObject>> GetCombinedAmPackageCategories()
        {
            var sourcePackageCategories = await Task.Run(() => _environmentComparePair.Source.GetPackageCategories());
            var targetPackageCategories = await Task.Run(() => _environmentComparePair.Target.GetPackageCategories());

            var combinedPackageCategories = new List<AmLightweightObject>(sourcePackageCategories);

            // Categories are merged the same way as packages, so a category present on both sides
            // keeps its source copy and parent.
            combinedPackageCategories.AddRange(targetPackageCategories.Where(tp => sourcePackageCategories.All(sp => sp.Id != tp.Id)));

            return combinedPackageCategories;
        }

        
    }
}
