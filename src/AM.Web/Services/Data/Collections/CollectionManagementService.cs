/*
 * Reads and updates an environment's collections, computers and plugin settings, and fetches
 * collection details from a remote server over HTTP. Most methods resolve the environment's
 * repository through ApplicationContext on each call, so no repository is held between calls.
 * Collection reads turn domain collections into DTOs and set HasNestedCollections by first
 * gathering the ids of every collection that is some other collection's parent. Settings writes
 * change plugin global variables, or add or update collection-scoped overrides, and then call Save
 * on the plugin or collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.WellKnown;
using AM.Web.Models;
using AM.Web.Models.Data.Update;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Packages;
using AM.Web.Services.Configuration;
using AM.Web.Services.Wizard;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;
using Newtonsoft.Json;

namespace AM.Web.Services.Data.Collections
{
    /// <summary>
    /// Implements ICollectionsManagementService; the only state it holds is the two injected
    /// services.
    /// </summary>
    public class CollectionManagementService : ICollectionsManagementService
    {
        /// <summary>
        /// Used only by GetRemoteCollection, to turn a server id into the server's base address.
        /// </summary>
        private readonly IAmServerConfigurationService _remoteServerConfigurationService;
        /// <summary>
        /// Used only by GetCollection, and only when package details are requested.
        /// </summary>
        private readonly IPartialObjectService _partialObjectService;

        public CollectionManagementService(IAmServerConfigurationService remoteServerConfigurationService, IPartialObjectService partialObjectService)
        {
            _remoteServerConfigurationService = remoteServerConfigurationService;
            _partialObjectService = partialObjectService;
        }

        /// <summary>
        /// Returns only top-level collections (no parent) and leaves out collections whose event
        /// map is the golden image map, so nested collections are reached through their parents.
        /// </summary>
        public IEnumerable<CollectionDto> GetCollectionList(Guid environmentId)
        {
            // Parent ids are gathered from all collections, golden image ones included, so a
            // top-level collection is flagged even if its only child is filtered out of the list.
            // A parent with several children appears several times, which Contains ignores.
            var collectionGuidsWithChildren = new List<Guid>();

            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;

            repository.GetAllCollections().ForEach(collection =>
            {
                if (collection.Parent != null)
                {
                    collectionGuidsWithChildren.Add(collection.Parent.Id);
                }
            });

            var amCollections = repository.GetAllCollections().Where(c => c.EventMapId != WellKnown.EventMaps.GoldenImageEventMap.Id)
                                          .Where(c => c.Parent == null)
                                          .Select(CollectionDto.FromAmCollection);

            // The list is materialised before the flag loop so the flags are set on the same DTO
            // objects that are returned; setting them on a lazy query would be lost on the next
            // enumeration.
            var result = amCollections.ToList();

            foreach (var collection in result)
            {
                if (collectionGuidsWithChildren.Contains(collection.Id))
                {
                    collection.HasNestedCollections = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one collection's details: its DTO, the computers assigned to it and its
        /// nested-collection flag, plus its package list when includePackages is true. The two
        /// exclude/ignore flags only matter when packages are included.
        /// </summary>
        public CollectionDetailsDto GetCollection(Guid environmentId, Guid collectionId, bool includePackages, bool excludeLayerPackages, bool ignoreAvailablePackages)
        {
            var collectionGuidsWithChildren = new List<Guid>();

            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;

            repository.GetAllCollections().ForEach(col =>
            {
                if (col.Parent != null)
                {
                    collectionGuidsWithChildren.Add(col.Parent.Id);
                }
            });

            // The collection is loaded through AmCollection by id and environment rather than from
            // the repository list used for the parent ids.
            var amCollection = AmCollection.GetCollection(collectionId, environmentId);
            var result = CollectionDetailsDto.FromAmCollection(amCollection);

            // Computers are matched on CollectionId, so only computers assigned directly to this
            // collection are listed, not those in nested collections.
            var computers = repository.GetAllComputers().Where(c => c.CollectionId == collectionId);

            foreach (var computer in computers)
            {
                var computerDetails = new ComputerDto
                {
                    Id = computer.Id,
                    Name = computer.Name
                };

                result.Computers.Add(computerDetails);
            }

            if (collectionGuidsWithChildren.Contains(amCollection.Id))
            {
                result.HasNestedCollections = true;
            }

            if (includePackages)
            {
                result.PackageList = _partialObjectService.GetPackageListDetails(environmentId, collectionId, EntityType.Collection, excludeLayerPackages, ignoreAvailablePackages);
            }

            return result;
        }


        /// <summary>
        /// Fetches collection details from another server's API with the caller's authorization
        /// context, asking it to ignore available packages.
        /// </summary>
        public async Task<CollectionDetailsDto> GetRemoteCollection(Guid serverId, Guid environmentId, Guid collectionId, AmAuthorizationContext authorizationContext)
        {
            // The using declaration disposes the client when the method returns or throws.
            using var httpClient = new TokenHttpClient(authorizationContext);

            try
            {
                var server = _remoteServerConfigurationService.GetAmServer(serverId);
                // The URL is the server address, a slash and the route for this environment and
                // collection, with the ignoreAvailablePackages=true query string appended.
                var response = await httpClient.GetAsync(server.Address + "/" + AmRoutes.GetEnvironmentCollection(environmentId, collectionId) + "?ignoreAvailablePackages=true");

                if (response.IsSuccessStatusCode)
                {
                    var jsonString = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<CollectionDetailsDto>(jsonString);
                }

                // A non-success status throws here and is caught by the handler below, so it
                // reaches the caller wrapped a second time under the same message.
                throw new Exception("Cannot retrieve remote collection details.");
            }
            catch (Exception e)
            {
                // Every failure, whether server lookup, network, status or JSON, reaches the
                // caller as this message with the cause as the inner exception.
                throw new Exception("Cannot retrieve remote collection details.", e);
            }
        }

        /// <summary>
        /// Copies a collection under a free name and returns the saved copy as a DTO; returns null
        /// when no collection has the given id. Both ids arrive as strings; Guid.Parse throws
        /// FormatException on a malformed collectionId.
        /// </summary>
        public CollectionDto DuplicateCollection(string environmentId, string collectionId)
        {
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId.ParseGuid()).Repository;
            var amCollections = repository.GetAllCollections().ToList();
            var initialCollection = amCollections.FirstOrDefault(collection => collection.Id == Guid.Parse(collectionId));

            if (initialCollection is null)
            {
                return null;
            }

            // The copy keeps the original's name at first; the name is replaced below before
            // anything is saved.
            var newCollection = initialCollection.Clone();
            // Names are checked against every collection in the environment, nested and golden
            // image ones included.
            var existingCollections = amCollections.Select(CollectionDto.FromAmCollection).ToList();

            newCollection.Name = GetAvailableName(existingCollections, newCollection.Name);

            newCollection.Save();

            // The collections are reloaded after Save so the DTO is built from the stored copy,
            // found by the id the clone was given.
            amCollections = repository.GetAllCollections().ToList();
            var insertedCollection = amCollections.FirstOrDefault(collection => collection.Id == newCollection.Id);

            var result = CollectionDto.FromAmCollection(insertedCollection);

            // The copy counts as having nested collections only if some stored collection names it
            // as parent.
            amCollections.ForEach(collection =>
            {
                if (collection.Parent is not null && collection.Parent.Id == newCollection.Id)
                {
                    result.HasNestedCollections = true;
                }
            });

            return result;
        }

        /// <summary>
        /// Returns every event map in the environment as an id string and name pair, with no
        /// filtering, so unlike GetCollectionList the golden image map is included.
        /// </summary>
        public List<EventMapDto> GetCollectionTypes(string environmentId)
        {
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId.ParseGuid()).Repository;
            var amTypes = repository.GetAllEventMaps();
            var mapDtos = new List<EventMapDto>();

            amTypes.ForEach(map =>
            {
                var dto = new EventMapDto
                {
                    Id = map.Id.ToString(),
                    Name = map.Name
                };

                mapDtos.Add(dto);
            });

            return mapDtos;
        }

        /// <summary>
        /// Gathers the Active Directory and Windows Update settings for an environment. Any
        /// exception, including a failed cast or a missing plugin or variable, makes it return
        /// null, so callers must handle null.
        /// </summary>
        public CollectionConfigurationDto GetConfiguration(string environmentId)
        {
            try
            {
                var result = new CollectionConfigurationDto();

                var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.ActiveDirectory.Id, Guid.Parse(environmentId));
                // The service account variable's value is cast to Credentials; any other value
                // type throws and the method returns null.
                var credentials = (Credentials)plugin.GlobalVariables.GetItem(WellKnown.Plugins.ActiveDirectory.ServiceAccountVariable.Id).Value;

                result.Username = credentials.UserName;
                // The stored password is never sent back; the DTO gets an empty password and
                // IsPasswordSet reports whether one exists.
                result.Password = string.Empty;
                // Only a password exactly equal to string.Empty counts as unset.
                result.IsPasswordSet = credentials.Password != string.Empty;
                result.DomainFqdn = plugin.GlobalVariables.GetItem(WellKnown.Plugins.ActiveDirectory.DomainFqdnVariable.Id).Value.ToString();

                var deploymentPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.Deployment.Id, Guid.Parse(environmentId));
                var enableMicrosoftUpdateVar = deploymentPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.EnableMicrosoftUpdateVariable.Id);
                var includeOtherUpdatesVar = deploymentPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.IncludeOtherUpdatesVariable.Id);
                var autoInstallWuVar = deploymentPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.AutoinstallWuVariable.Id);
                var includeRecomendedVar = deploymentPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.IncludeRecommendedUpdatesVariable.Id);

                // Each Windows Update value must be a boxed bool or the cast throws and the whole
                // result becomes null. EnableUpdates comes from the auto-install variable and
                // IncludeMsUpdates from the enable Microsoft Update variable.
                result.EnableUpdates = (bool)autoInstallWuVar.Value;
                result.IncludeMsUpdates = (bool)enableMicrosoftUpdateVar.Value;
                result.IncludeRecommendedUpdates = (bool)includeRecomendedVar.Value;
                result.IncludeOtherUpdates = (bool)includeOtherUpdatesVar.Value;

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Updates the Active Directory plugin's service account and domain FQDN, then saves the
        /// plugin. Any failure is rethrown under one message with the cause attached.
        /// </summary>
        public void SaveAdConfiguration(string environmentId, AdConfigurationModel model)
        {
            try
            {
                var amPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.ActiveDirectory.Id, environmentId.ParseGuid());

                // The credentials object read from the variable is changed in place below, before
                // the plugin is saved.
                var serviceAccountVariable = (Credentials)amPlugin.GlobalVariables.GetItem(WellKnown.Plugins.ActiveDirectory.ServiceAccountVariable.Id).Value;
                var domainFqdnVariable = amPlugin.GlobalVariables.GetItem(WellKnown.Plugins.ActiveDirectory.DomainFqdnVariable.Id);

                // An empty or null password in the model keeps the current password, so the user
                // name can change without re-entering it. The user name and FQDN are always
                // overwritten, even with empty values.
                serviceAccountVariable.Password = !string.IsNullOrEmpty(model.ServiceAccountPassword) ? model.ServiceAccountPassword : serviceAccountVariable.Password;
                serviceAccountVariable.UserName = model.ServiceAccount;
                domainFqdnVariable.Value = model.DomainFqdn;

                amPlugin.Save();
            }
            catch (Exception e)
            {
                throw new Exception("Cannot save the directory configuration.", e);
            }
        }

        /// <summary>
        /// Writes the four Windows Update flags to the deployment plugin's global variables and
        /// saves it. There is no handler here, so parse and lookup errors reach the caller
        /// unwrapped.
        /// </summary>
        public void SaveWindowsUpdatesConfiguration(string environmentId, WindowsUpdateModel model)
        {
            var amPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.Deployment.Id, Guid.Parse(environmentId));

            var autorunAutoinstallVariable = amPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.AutoinstallWuVariable.Id);
            var includeOtherVariable = amPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.IncludeOtherUpdatesVariable.Id);
            var enableMicrosoftVariable = amPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.EnableMicrosoftUpdateVariable.Id);
            var includeRecommandedVariable = amPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Deployment.IncludeRecommendedUpdatesVariable.Id);

            // The model-to-variable mapping matches GetConfiguration: EnableUpdates drives
            // auto-install and IncludeMsUpdates drives the enable Microsoft Update variable.
            autorunAutoinstallVariable.Value = model.EnableUpdates;
            includeRecommandedVariable.Value = model.IncludeRecommendedUpdates;
            enableMicrosoftVariable.Value = model.IncludeMsUpdates;
            includeOtherVariable.Value = model.IncludeOtherUpdates;

            amPlugin.Save();
        }

        /// <summary>
        /// Saves a computer by id: if the repository already has a computer with model.Id it is
        /// updated and moved into the collection, otherwise a new one is added to it.
        /// </summary>
        public void SaveCollectionComputer(string environmentId, string collectionId, ComputerDto model)
        {
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(Guid.Parse(environmentId)).Repository;
            var computer = repository.GetComputer(model.Id);

            if (computer != null)
            {
                EditCollectionComputer(collectionId, model, repository);
                return;
            }

            SaveNewComputer(environmentId, collectionId, model, repository);
        }

        /// <summary>
        /// The new computer takes its id from the model rather than a generated one, so the caller
        /// decides the key.
        /// </summary>
        private void SaveNewComputer(string environmentId, string collectionId, ComputerDto model, IAMRepository repository)
        {
            var amComputer = AmComputer.NewAmComputer(Guid.Parse(environmentId));
            amComputer.CollectionId = Guid.Parse(collectionId);
            amComputer.Id = model.Id;
            amComputer.Name = model.Name;

            repository.AddComputer(amComputer);
        }

        /// <summary>
        /// Loads the computer again by id. Only its collection and name change; a computer already
        /// in another collection is moved to this one.
        /// </summary>
        private void EditCollectionComputer(string collectionId, ComputerDto model, IAMRepository repository)
        {
            var amComputer = repository.GetComputer(model.Id);
            amComputer.CollectionId = Guid.Parse(collectionId);
            amComputer.Name = model.Name;

            repository.UpdateComputer(amComputer);
        }

        /// <summary>
        /// Stores the collection's run and OU settings as collection-scoped overrides of the
        /// deployment, system configuration and security plugin variables, then saves the
        /// collection.
        /// </summary>
        public void SaveCollectionSettings(string environmentId, string collectionId, CollectionSettingsModel model)
        {
            // Loading happens outside the handler, so a bad id or missing collection is not
            // wrapped in the settings message.
            var collection = AmCollection.GetCollection(Guid.Parse(collectionId), Guid.Parse(environmentId));

            try
            {
                var deploymentPluginVariables = collection.VariableHandler.GetPluginVariables(WellKnown.Plugins.Deployment.Id);
                var systemConfigurationPluginVariables = collection.VariableHandler.GetPluginVariables(WellKnown.Plugins.SystemConfiguration.Id);
                var securityPluginVariables = collection.VariableHandler.GetPluginVariables(WellKnown.Plugins.Security.Id);

                // FirstOrDefault returns null for a variable the plugin lacks; the assignment
                // below then throws, which the handler rewraps.
                var deploymentVariable = deploymentPluginVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.Deployment.EnableDeploymentVariable.Id);
                var systemConfigurationVariable = systemConfigurationPluginVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.SystemConfiguration.EnableSystemConfigurationVariable.Id);
                var securityVariable = securityPluginVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.Security.EnableSecurityVariable.Id);

                var forceRebootVariable = deploymentPluginVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.Deployment.ForceRebootAfterDeploymentVariable.Id);
                var moveComputersToOuVariable = systemConfigurationPluginVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.SystemConfiguration.AutoMoveComputersToOuVariable.Id);
                var collectionOuPathVariable = systemConfigurationPluginVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.SystemConfiguration.CollectionOuPathVariable.Id);
                var autoCreateCollectionOuVariable = systemConfigurationPluginVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.SystemConfiguration.AutoCreateCollectionOuVariable.Id);

                // The model's names differ from the variables: RunOnceSetting drives the enable
                // deployment variable, RunEveryBootSetting the enable system configuration
                // variable and RunEveryBootSecuritySetting the enable security variable.
                deploymentVariable.Value = model.RunOnceSetting;
                systemConfigurationVariable.Value = model.RunEveryBootSetting;
                securityVariable.Value = model.RunEveryBootSecuritySetting;
                forceRebootVariable.Value = model.ForceRebootSetting;
                moveComputersToOuVariable.Value = model.MoveComputersToOuSetting;
                collectionOuPathVariable.Value = model.MoveComputersToOuPath;
                autoCreateCollectionOuVariable.Value = model.EnableAutoCreateSetting;

                // Each changed variable is copied into the collection's override list; the
                // plugin's own variables are never saved here.
                InsertOverridenVariable(collection, deploymentVariable);
                InsertOverridenVariable(collection, systemConfigurationVariable);
                InsertOverridenVariable(collection, securityVariable);
                InsertOverridenVariable(collection, forceRebootVariable);
                InsertOverridenVariable(collection, moveComputersToOuVariable);
                InsertOverridenVariable(collection, collectionOuPathVariable);
                InsertOverridenVariable(collection, autoCreateCollectionOuVariable);
            }
            catch (Exception e)
            {
                throw new Exception("Cannot save the collection settings.", e);
            }

            // Save runs only if every step above succeeded; a failure leaves the stored collection
            // unchanged.
            collection.Save();
        }

        /// <summary>
        /// Creates a collection when model.Id is Guid.Empty, otherwise loads the existing one. In
        /// both cases it sets the name, description and event map from the model, saves, and
        /// returns the saved collection.
        /// </summary>
        public AmCollection SaveCollectionDetails(Guid environmentId, CollectionDetailsModel model)
        {
            AmCollection collection;

            if (model.Id == Guid.Empty)
            {
                collection = AmCollection.NewCollection(environmentId);
            }
            else
            {
                collection = AmCollection.GetCollection(model.Id, environmentId);
            }

            collection.Name = model.Name;
            collection.Description = model.Description;
            collection.EventMapId = model.TypeId;

            collection.Save();

            return collection;
        }

        /// <summary>
        /// Adds or updates a collection override for a variable. An existing override matches only
        /// when both Id and OriginId are equal; its value is replaced and no second override is
        /// added. Otherwise a new override is made with collection scope.
        /// </summary>
        private void InsertOverridenVariable(AmCollection collection, IAmVariable variable)
        {
            foreach (AmOverriddenVariable overriddenVariable in collection.OverriddenVariables)
            {
                if (overriddenVariable.Id == variable.Id && overriddenVariable.OriginId == variable.OriginId)
                {
                    overriddenVariable.Value = variable.Value;
                    return;
                }
            }

            var newOverriddenVariable = AmOverriddenVariable.OverrideVariable(variable);
            newOverriddenVariable.Scope = Scope.Collection;

            collection.OverriddenVariables.Add(newOverriddenVariable);
        }

        /// <summary>
        /// Returns the name unchanged if no collection uses it, otherwise appends the first free "
        /// (n)" suffix, counting from 1. Example: with "Web" and "Web (1)" taken, the loop tries
        /// "Web (1)" (taken) and then "Web (2)" (free) and returns "Web (2)". The comparison is an
        /// exact, case-sensitive ==, and the suffix is added to the full name, so copying "Web (1)"
        /// gives "Web (1) (1)".
        /// </summary>
        private string GetAvailableName(List<CollectionDto> collections, string collectionName)
        {
            var searchPattern = collectionName;
            var currentIndex = 1;
            var result = collections.FirstOrDefault(collection => collection.Name == searchPattern);

            if (result != null)
            {
                while (result != null)
                {
                    searchPattern = $"{collectionName} ({currentIndex})";
                    result = collections.FirstOrDefault(collection => collection.Name == searchPattern);
                    currentIndex++;
                }

                return searchPattern;
            }

            return collectionName;
        }
    }
}
