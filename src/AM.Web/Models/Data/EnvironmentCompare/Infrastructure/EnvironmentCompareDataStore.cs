/*
 * Contract for a store of one environment's comparison data, chosen through the settable
 * EnvironmentKey. GatherData runs asynchronously under an authorization context, and the
 * synchronous getters return the environment model and lightweight objects, either singly by Guid
 * or as whole sets. Collections, layers and packages come back as lockable objects, while package
 * categories come back as plain lightweight objects.
 */
using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Models.Lightweight;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AM.Web.Models.Data.EnvironmentCompare.Infrastructure
{
    public interface IEnvironmentCompareDataStore
    {
        EnvironmentCompareKey EnvironmentKey { get; set; }
        Task GatherData(AmAuthorizationContext authorizationContext);
        EnvironmentModel GetEnvironment();
        AmLockableLightweightObject GetCollection(Guid id);
        IEnumerable<AmLockableLightweightObject> GetCollections();
        AmLockableLightweightObject GetLayer(Guid id);
        IEnumerable<AmLockableLightweightObject> GetLayers();
        AmLightweightObject GetPackageCategory(Guid id);
        AmLockableLightweightObject GetPackage(Guid id);
        IEnumerable<AmLockableLightweightObject> GetPackages();
        IEnumerable<AmLightweightObject> GetPackageCategories();
    }
}
