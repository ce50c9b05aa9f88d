/*
 * Declares the queries of IAMRepository that serve overviews of an environment: lightweight
 * lookups and lists of collections, layers, packages and categories, with collections optionally
 * filtered by event map; object counts; a lock check for an entity; and the log of changes.
 * ChangeRecord carries one log entry, with the object's type and the change as plain strings.
 */
using System;
using System.Collections.Generic;
using AutomationMachine.Data.Domain.Models.Lightweight;

namespace AutomationMachine.Data.Domain.Persistence
{
    public partial interface IAMRepository
    {
        AmLockableLightweightObject GetCollectionLightweight(Guid collectionId);

        IEnumerable<AmLockableLightweightObject> GetAllCollectionsLightweight(Guid? eventMapId = null);

        AmLockableLightweightObject GetLayerLightweight(Guid layerId);

        IEnumerable<AmLockableLightweightObject> GetAllLayersLightweight();

        AmLockableLightweightObject GetPackageLightweight(Guid packageId);

        IEnumerable<AmLockableLightweightObject> GetAllPackagesLightweight();

        AmLightweightObject GetPackageCategoryLightweight(Guid categoryId);

        IEnumerable<AmLightweightObject> GetAllPackageCategoriesLightweight();

        IEnumerable<TenantDashboardObject> GetEnvironmentObjects();

        int GetPackageCount();

        int GetLayerCount();

        int GetCollectionCount();

        bool IsGraphLocked(Guid entityId);

        /// <summary>
        /// The changes made to the packages, layers and collections of the environment, oldest first.
        /// </summary>
        IEnumerable<ChangeRecord> GetChanges();
    }

    /// <summary>
    /// One change: when it happened, which object it touched, and the object's type and the change
    /// as text.
    /// </summary>
    public class ChangeRecord
    {
        public DateTime Date { get; set; }

        public Guid ObjectId { get; set; }

        public string ObjectType { get; set; }

        public string Change { get; set; }
    }
}
