/*
 * Detailed view of a collection, built by FromAmCollection from an AmCollection and the values of
 * specific plugin variables. The method reads the variable lists of the deployment, system
 * configuration and security plugins, picks seven known variables out of them by id, and casts
 * their values into the boolean and OU-path settings. Computers starts empty and HasLayers
 * reflects whether the collection has any layers, while HasNestedCollections and PackageList keep
 * their defaults for a caller to fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Data.WellKnown;
using AM.Web.Models.Imaging;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models.Packages
{
    public class CollectionDetailsDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<ComputerDto> Computers { get; set; }
        public Guid TypeId { get; set; }
        public string TypeName { get; set; }
        public bool HasNestedCollections { get; set; }
        public bool HasLayers { get; set; }
        public bool RunOnceSetting { get; set; }
        public bool RunEveryBootSetting { get; set; }
        public bool RunEveryBootSecuritySetting { get; set; }
        public bool ForceRebootSetting { get; set; }
        public bool MoveComputersToOuSetting { get; set; }
        public string MoveComputersToOuPath { get; set; }
        public bool EnableAutoCreateSetting { get; set; }
        public PackageListDetails PackageList  { get; set; }
        public Guid EnvironmentId { get; set; }

        /// <summary>
        /// Needs a non-null collection, VariableHandler, EventMap and EnvironmentInfo, and all
        /// seven variables present; FirstOrDefault yields null for a missing one, and the .Value
        /// read below then throws NullReferenceException.
        /// </summary>
        public static CollectionDetailsDto FromAmCollection(AmCollection collection)
        {
            // Each plugin's variable list is fetched once and then searched several times below.
            var deploymentVariables = collection.VariableHandler.GetPluginVariables(WellKnown.Plugins.Deployment.Id);
            var systemConfigurationVariables =
                collection.VariableHandler.GetPluginVariables(WellKnown.Plugins.SystemConfiguration.Id);
            var securityPluginVariables = collection.VariableHandler.GetPluginVariables(WellKnown.Plugins.Security.Id);

            // FirstOrDefault takes the first match by id, so any later variable with the same id
            // is ignored.
            var enableDeploymentVariable = deploymentVariables.FirstOrDefault(v =>
                v.Id == WellKnown.Plugins.Deployment.EnableDeploymentVariable.Id);
            var enableSystemConfigVariable = systemConfigurationVariables.FirstOrDefault(v =>
                v.Id == WellKnown.Plugins.SystemConfiguration.EnableSystemConfigurationVariable.Id);
            var enableSecurityVaraible = securityPluginVariables.FirstOrDefault(v =>
                v.Id == WellKnown.Plugins.Security.EnableSecurityVariable.Id);
            var forceRebootVariable = deploymentVariables.FirstOrDefault(v =>
                v.Id == WellKnown.Plugins.Deployment.ForceRebootAfterDeploymentVariable.Id);
            var autoMoveComputersToOuVariable = systemConfigurationVariables.FirstOrDefault(v =>
                v.Id == WellKnown.Plugins.SystemConfiguration.AutoMoveComputersToOuVariable.Id);
            var ouPathVariable = systemConfigurationVariables.FirstOrDefault(v =>
                v.Id == WellKnown.Plugins.SystemConfiguration.CollectionOuPathVariable.Id);
            var autoCreateCollectionVariable = systemConfigurationVariables.FirstOrDefault(v =>
                v.Id == WellKnown.Plugins.SystemConfiguration.AutoCreateCollectionOuVariable.Id);

            // The casts are unboxing, so types must match exactly: a value that is not a boxed
            // bool (or a string for the OU path) throws InvalidCastException, and a null value
            // throws NullReferenceException for the bool casts but gives a null OU path.
            var collectionDetailsModel = new CollectionDetailsDto
            {
                Id = collection.Id,
                Name = collection.Name,
                Description = collection.Description,
                TypeId = collection.EventMapId,
                TypeName = collection.EventMap.Name,
                RunOnceSetting = (bool) enableDeploymentVariable.Value,
                RunEveryBootSetting = (bool) enableSystemConfigVariable.Value,
                RunEveryBootSecuritySetting = (bool) enableSecurityVaraible.Value,
                ForceRebootSetting = (bool) forceRebootVariable.Value,
                MoveComputersToOuPath = (string) ouPathVariable.Value,
                MoveComputersToOuSetting = (bool) autoMoveComputersToOuVariable.Value,
                EnableAutoCreateSetting = (bool) autoCreateCollectionVariable.Value,
                HasLayers = false,
                Computers = new List<ComputerDto>(),
                EnvironmentId = collection.EnvironmentInfo.Id
            };

            // HasLayers was set to false above and becomes true for any non-empty
            // CollectionLayers; a null CollectionLayers throws here.
            if (collection.CollectionLayers.Count > 0)
                collectionDetailsModel.HasLayers = true;

            return collectionDetailsModel;
        }
    }
}
