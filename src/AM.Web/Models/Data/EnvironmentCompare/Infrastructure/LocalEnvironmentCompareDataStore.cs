/*
 * Comparison data store that reads an environment hosted on this server. Nothing is cached:
 * GatherData only checks that the key is local. On every call, each getter resolves the
 * environment's data manager through the application context by EnvironmentKey.Id and queries its
 * repository for lightweight objects. Results therefore show the repository as it is at call time,
 * and repeated calls repeat the lookup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models.Lightweight;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Web.Models.Data.EnvironmentCompare.Infrastructure
{
    public class LocalEnvironmentCompareDataStore : IEnvironmentCompareDataStore
    {
        /// <summary>
        /// Starts as a new key whose AmServerId is empty, which makes it local, so a default
        /// instance passes the check in GatherData.
        /// </summary>
        public Values.EnvironmentCompareKey EnvironmentKey { get; set; } = new Values.EnvironmentCompareKey();

        /// <summary>
        /// The authorization context is unused here and defaults to null; the method completes
        /// synchronously and throws InvalidOperationException when the key names a remote server.
        /// </summary>
        public Task GatherData(AmAuthorizationContext authorizationContext = default)
        {
            if (!EnvironmentKey.Local)
            {
                throw new InvalidOperationException("Please use this for local environments only.");
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Reads the environment through the environments repository, not through the
        /// per-environment data manager the other getters use, and converts it with
        /// EnvironmentModel.FromAmEnvironment.
        /// </summary>
        public EnvironmentModel GetEnvironment()
        {
            var environment = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetEnvironmentsRepository()
                .GetEnvironment(EnvironmentKey.Id);
            return EnvironmentModel.FromAmEnvironment(environment);
        }

        public AmLockableLightweightObject GetCollection(Guid id)
        {
            // Every getter below repeats this lookup by EnvironmentKey.Id before querying; the
            // same pattern serves collections, layers, packages and categories.
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetCollectionLightweight(id);
        }

        public IEnumerable<AmLockableLightweightObject> GetCollections()
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetAllCollectionsLightweight();
        }

        public AmLockableLightweightObject GetLayer(Guid id)
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetLayerLightweight(id);
        }

        public IEnumerable<AmLockableLightweightObject> GetLayers()
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetAllLayersLightweight();
        }

        /// <summary>
        /// Package categories come back as AmLightweightObject, not the lockable type used for
        /// collections, layers and packages.
        /// </summary>
        public AmLightweightObject GetPackageCategory(Guid id)
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetPackageCategoryLightweight(id);
        }

        public AmLockableLightweightObject GetPackage(Guid id)
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetPackageLightweight(id);
        }

        public IEnumerable<AmLockableLightweightObject> GetPackages()
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetAllPackagesLightweight();
        }

        public IEnumerable<AmLightweightObject> GetPackageCategories()
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(EnvironmentKey.Id);
            return dataManager.Repository.GetAllPackageCategoriesLightweight();
        }
    }
}
