/*
 * Builds lightweight views of packages, layers, collections and categories, plus dashboard rows,
 * counts, a lock check over an object and its parts, and a change log. Lightweight objects copy
 * the id, name, description, version and lock fields and carry their parent path, either a
 * package's category path or a collection's parent path, built by recursion until a null parent.
 * Each listing loads all objects, and each single lookup filters that full list. Change records
 * are added through Change and read back with LoadAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Lightweight;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.XmlPersistor
{
    public partial class EnvironmentXmlRepository
    {
        private const string Changes = "Changes";

        private static AmLockableLightweightObject Lightweight(AmObject o, AmLightweightObject parent = null)
        {
            return new AmLockableLightweightObject { Id = o.Id, Name = o.Name, Description = o.Description, Version = o.Version, Locked = o.Locked, Parent = parent };
        }

        private static AmLightweightObject LightweightCategory(AmPackageCategory category)
        {
            // Recurses up Parent, so a category three levels deep gives three nested objects.
            return category == null ? null : new AmLightweightObject { Id = category.Id, Name = category.Name, Parent = LightweightCategory(category.Parent) };
        }

        private static AmLightweightObject LightweightCollection(AmCollection collection)
        {
            return collection == null ? null : new AmLightweightObject { Id = collection.Id, Name = collection.Name, Parent = LightweightCollection(collection.Parent) };
        }

        /// <summary>
        /// A null eventMapId keeps every collection. Otherwise only collections with that event map
        /// are kept.
        /// </summary>
        public IEnumerable<AmLockableLightweightObject> GetAllCollectionsLightweight(Guid? eventMapId = null)
        {
            return GetAllCollections().Where(c => eventMapId == null || c.EventMapId == eventMapId)
                                      .Select(c => Lightweight(c, LightweightCollection(c.Parent))).ToList();
        }

        public AmLockableLightweightObject GetCollectionLightweight(Guid collectionId)
        {
            // Builds every lightweight collection to return one, and gives null for an unknown id.
            return GetAllCollectionsLightweight().FirstOrDefault(c => c.Id == collectionId);
        }

        public IEnumerable<AmLockableLightweightObject> GetAllLayersLightweight()
        {
            return GetAllLayers().Select(l => Lightweight(l)).ToList();
        }

        public AmLockableLightweightObject GetLayerLightweight(Guid layerId)
        {
            return GetAllLayersLightweight().FirstOrDefault(l => l.Id == layerId);
        }

        public IEnumerable<AmLockableLightweightObject> GetAllPackagesLightweight()
        {
            return GetAllPackages().Select(p => Lightweight(p, LightweightCategory(p.PackageCategory))).ToList();
        }

        public AmLockableLightweightObject GetPackageLightweight(Guid packageId)
        {
            return GetAllPackagesLightweight().FirstOrDefault(p => p.Id == packageId);
        }

        public IEnumerable<AmLightweightObject> GetAllPackageCategoriesLightweight()
        {
            return GetAllPackageCategories().Select(LightweightCategory).ToList();
        }

        public AmLightweightObject GetPackageCategoryLightweight(Guid categoryId)
        {
            return GetAllPackageCategoriesLightweight().FirstOrDefault(c => c.Id == categoryId);
        }

        public IEnumerable<TenantDashboardObject> GetEnvironmentObjects()
        {
            // Uses the last modifier as author, or the original author when that is null.
            TenantDashboardObject Row(AmObject o, string type) => new TenantDashboardObject
            {
                Id = o.Id, Name = o.Name, ObjectType = type, Author = o.Metadata.LastModifiedBy ?? o.Metadata.Author, Version = o.Version, LastChange = o.Metadata.LastModified
            };
            // Rows come in order: packages, then layers, then collections.
            return GetAllPackages().Select(p => Row(p, "Package"))
                                   .Concat(GetAllLayers().Select(l => Row(l, "Layer")))
                                   .Concat(GetAllCollections().Select(c => Row(c, "Collection")))
                                   .ToList();
        }

        public int GetPackageCount()
        {
            // Counts the stored records directly rather than through the GetAll methods.
            return LoadAll<AmPackage>(Packages).Count;
        }

        public int GetLayerCount()
        {
            return LoadAll<AmLayer>(Layers).Count;
        }

        public int GetCollectionCount()
        {
            // Collections are counted as NamedRecord entries.
            return LoadAll<NamedRecord>(Collections).Count;
        }

        /// <summary>
        /// An object is locked when it, or an object it is made of, is locked.
        /// </summary>
        public bool IsGraphLocked(Guid entityId)
        {
            // The id is tried as a collection, then a layer, then a package. An unknown id gives
            // false.
            var collection = GetCollection(entityId);
            if (collection != null)
            {
                // One locked package inside any of the collection's layers locks the whole
                // collection, just as a locked direct package does.
                return collection.Locked || collection.CollectionPackages.Any(p => p.Package.Locked)
                       || collection.CollectionLayers.Any(l => l.Layer.Locked || l.Layer.LayerPackages.Any(p => p.Package.Locked));
            }

            var layer = GetLayer(entityId);
            if (layer != null)
            {
                return layer.Locked || layer.LayerPackages.Any(p => p.Package.Locked);
            }

            return GetPackage(entityId)?.Locked ?? false;
        }

        public IEnumerable<ChangeRecord> GetChanges()
        {
            return LoadAll<ChangeRecord>(Changes);
        }

        private void RecordChange(string objectType, Guid objectId, string change)
        {
            // Adds one record to the Changes list through Change, and Date is stored in UTC.
            Change<ChangeRecord>(Changes, changes => changes.Add(new ChangeRecord { Date = DateTime.UtcNow, ObjectId = objectId, ObjectType = objectType, Change = change }));
        }
    }
}
