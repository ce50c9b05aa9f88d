/*
 * Lists, reads, creates, updates, duplicates, exports and deletes software packages inside an
 * environment, and maps each package to a details DTO for the web client. A package's actions are
 * shown as a three-level tree: three fixed action groups (run once, run every boot, security),
 * their action sets, and their action items. Each group carries an overridden variable that
 * switches it on. Saving actions works in three steps. It clears the package's action sets,
 * rebuilds each group's branch from the posted tree, and then re-attaches the nested action sets
 * it captured before the clear. Imported-file variables pull uploaded content from a temp folder
 * into the repository and then delete the uploads. Package details can also be fetched from
 * another server over HTTP with the caller's token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AM.Data.Dto;
using AM.Data.WellKnown;
using AM.Web.Models;
using AM.Web.Models.Packages;
using AM.Web.Models.Utilities;
using AM.Web.Models.Variables;
using AM.Web.Services.Configuration;
using AM.Web.Services.Data;
using AM.Web.Services.File;
using AM.Web.Services.Wizard;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Media;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Exceptions;
using AutomationMachine.Data.Types;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace AM.Web.Services.Packaging
{
    public class PackageManagementService : IPackageManagementService
    {
        private readonly IAmObjectTransferService _amObjectTransferService;
        private readonly IPartialObjectService _partialObjectService;
        private readonly IAmFileService _amFileService;
        private readonly IAmServerConfigurationService _remoteServerConfigurationService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public PackageManagementService(IAmObjectTransferService amObjectTransferService,
            IPartialObjectService partialObjectService,
            IAmFileService amFileService,
            IAmServerConfigurationService remoteServerConfigurationService, IHttpContextAccessor httpContextAccessor)
        {
            _amObjectTransferService = amObjectTransferService;
            _partialObjectService = partialObjectService;
            _amFileService = amFileService;
            _remoteServerConfigurationService = remoteServerConfigurationService;
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<IOrderedEnumerable<PackageDto>> GetEnvironmentPackages(Guid environmentId)
        {
            // Runs the repository query on the thread pool and sorts by name; the ordering is
            // applied lazily, so it runs when the caller enumerates the result.
            return Task.Run(() => _partialObjectService.GetEnvironmentPackages(environmentId)
                .OrderBy(pckg => pckg.Name));
        }

        public async Task<PackageDetailsDto> GetEnvironmentPackage(Guid environmentId, Guid packageId, Guid serverId)
        {
            // A non-empty server id sends the request to that remote server instead of the local
            // repository. The authorization context is read from the current HttpContext before
            // the await, so the caller's token goes with the remote call.
            if (serverId != Guid.Empty)
            {
                var authorizationContext = AmAuthorizationContext.FromHttpContext(_httpContextAccessor.HttpContext);
                return await GetRemotePackageDetails(serverId, environmentId, packageId, authorizationContext);
            }

            var environmentContext = ApplicationContext.Current
                .GetContext<IDataManagerContainer>().GetById(environmentId);

            var repository = environmentContext.Repository;
            var package = repository.GetPackage(packageId);

            // An unknown package id returns an unsaved blank package with an empty Id. The client
            // can use it as a template for a new package.
            if (package == null)
            {
                package = AmPackage.NewPackage(environmentId);
                package.Id = Guid.Empty;
                var packageDetailsDto = await MapToPackageDetailsDto(package);

                foreach (var group in packageDetailsDto.ActionsTree)
                {
                    // MapPackageVariable puts the group's execute flag first when that variable
                    // exists. So this turns every group on by default in the template. The
                    // Deployment group's second entry, the dynamic flag, is left as is.
                    group.Variables[0].Value = true;
                }

                return packageDetailsDto;
            }

            return await MapToPackageDetailsDto(package);
        }

        public async Task<PackageDetailsDto> SaveEnvironmentPackage(PackageDto request, string environmentId)
        {
            // The same request serves create and update. The package is created when no package
            // with request.Id exists in the environment's repository.
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId.ParseGuid()).Repository;
            var package = repository.GetPackage(request.Id);
            var packageCategories = repository.GetAllPackageCategories();
            // A CategoryId that matches no category yields null. A new package then gets no
            // category, and an existing package has its category cleared.
            var category =
                packageCategories.FirstOrDefault(cat => cat.Id == request.CategoryId.ParseGuid());

            if (package == null)
            {
                var newPackage = AmPackage.NewPackage(environmentId.ParseGuid());
                newPackage.Description = request.Description;
                newPackage.Name = request.Name;
                // MarkNew and MarkOld tell the business object whether the following persist is an
                // insert or an update.
                newPackage.MarkNew();

                if (category != null)
                {
                    newPackage.PackageCategory = category;
                }

                // New packages get overrides with the execute flag set to true for all three
                // action groups before the insert, so every group starts enabled.
                EnableActionGroup(newPackage, environmentId, WellKnown.Plugins.Deployment.Id);
                EnableActionGroup(newPackage, environmentId, WellKnown.Plugins.SystemConfiguration.Id);
                EnableActionGroup(newPackage, environmentId, WellKnown.Plugins.Security.Id);

                repository.InsertPackage(newPackage);

                return await MapToPackageDetailsDto(newPackage);
            }

            else
            {
                package.Name = request.Name;
                package.Description = request.Description;
                package.PackageCategory = category;
                package.MarkOld();
                package.Save();
                return await MapToPackageDetailsDto(package);
            }

        }

        public async Task<PackageDetailsDto> SaveEnvironmentPackageActions(Guid packageId,
            Guid environmentId, SavePackageActionsDto actionsDto)
        {
            var package = AmPackage.GetPackage(packageId, environmentId);

            if (package == null)
            {
                throw new ObjectNotFoundException($"Package with specified id {packageId} not found");
            }

            // The posted tree only carries a HasNestedActionSets flag, not the nested sets
            // themselves. So each top-level set's children are captured by parent id here before
            // the collection is cleared and rebuilt.
            var nestedActionSets = new List<NestedActionSet>();

            package.ActionSets.ForEach(actionSet =>
            {
                if (actionSet.ActionSets.Count != 0)
                {
                    nestedActionSets.Add(new NestedActionSet(actionSet.Id, actionSet.ActionSets));
                }
            });

            package.ActionSets.Clear();

            // Each call adds that group's sets from the posted tree. A group missing from the tree
            // gets no sets, and its execute flag is set to false.
            SaveActionGroupBranch(WellKnown.Plugins.Deployment.Id, actionsDto.ActionsTree, package, environmentId);
            SaveActionGroupBranch(WellKnown.Plugins.SystemConfiguration.Id, actionsDto.ActionsTree, package, environmentId);
            SaveActionGroupBranch(WellKnown.Plugins.Security.Id, actionsDto.ActionsTree, package, environmentId);

            package.ActionSets.ForEach(actionSet =>
            {
                // Nested sets are re-attached by matching the captured parent id to the rebuilt
                // set's id. This works because SaveActionGroupBranch keeps the DTO's set ids.
                // Children whose parent is no longer in the tree are dropped.
                nestedActionSets.ForEach(nestedActionSet =>
                {
                    if (nestedActionSet.ParentId == actionSet.Id)
                    {
                        nestedActionSet.ChildActionSets.ForEach(set => actionSet.ActionSets.Add(set));
                    }
                });
            });

            package.Save();

            return await MapToPackageDetailsDto(package);
        }
        
        public async Task<PackageDetailsDto> DuplicateEnvironmentPackage(string environmentId, string packageId)
        {
            var repository =
                ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId.ParseGuid()).Repository;
            // The package is loaded by id and the repository builds the copy. The details returned
            // are for the new package.
            var package = AmPackage.GetPackage(packageId.ParseGuid(), environmentId.ParseGuid());
            var createdPackage = repository.DuplicatePackage(package);
            return await MapToPackageDetailsDto(createdPackage);
        }

        public async Task<FileStream> DownloadEnvironmentPackage(string environmentId, string packageId)
        {
            // The export is written to a temp file named after the package id with an .ampkg
            // extension. Downloading the same package again overwrites the same path.
            var path = System.IO.Path.Combine(AmTemp.GetTempPath(packageId + ".ampkg"));

            await _amObjectTransferService.ExportAmObject(environmentId.ParseGuid(), packageId.ParseGuid(), true, 
                null, path);

            // The stream is opened read-only and handed to the caller, who must dispose it.
            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        public string DeleteEnvironmentPackage(string environmentId, string packageId)
        {
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(environmentId.ParseGuid()).Repository;
            repository.DeletePackage(packageId.ParseGuid());
            // Echoes the id string exactly as it was passed in, not a parsed or normalized form.
            return packageId;
        }

        #region ** private & internal **

        private Task<PackageDetailsDto> MapToPackageDetailsDto(AmPackage package)
        {
            // The friendly names and description below are set on the variable objects returned by
            // the handler, so the client sees these labels instead of the stored ones. Any of the
            // variables may be absent, and each is null-checked.
            var executeDeploymentActionsVariable = package.VariableHandler.GetVariable(WellKnown.Plugins.Deployment.ExecuteDeploymentActionsVariable.Id,
                    WellKnown.Plugins.Deployment.Id);

            if (executeDeploymentActionsVariable != null)
            {
                executeDeploymentActionsVariable.FriendlyName = "Execute Run once";
            }

            var isDynamicVariable = package.VariableHandler.GetVariable(WellKnown.Plugins.Deployment.IsThisDynamicPackageVariable.Id,
                    WellKnown.Plugins.Deployment.Id);

            if (isDynamicVariable != null)
            {
                isDynamicVariable.FriendlyName = "Run once after every change";
                isDynamicVariable.Description = "When changing this all actions in the run once sets will be executed whenever you make a change to the package";
            }

            var executeSystemConfigurationActionsVariable = package.VariableHandler.GetVariable(WellKnown.Plugins.SystemConfiguration.ExecuteSystemConfigurationActionsVariable.Id,
                    WellKnown.Plugins.SystemConfiguration.Id);

            if (executeSystemConfigurationActionsVariable != null)
            {
                executeSystemConfigurationActionsVariable.FriendlyName = "Execute Run every boot";
            }

            var executeSecurityActionsVariable = package.VariableHandler.GetVariable(WellKnown.Plugins.Security.ExecuteSecurityActionsVariable.Id,
                    WellKnown.Plugins.Security.Id);

            if (executeSecurityActionsVariable != null)
            {
                executeSecurityActionsVariable.FriendlyName = "Execute security (Run every boot)";
            }

            // The three groups always appear in this order: Deployment, SystemConfiguration,
            // Security. Only their Id, Title and Variables are read by GetActionGroups.
            var groups = new[]
            {
                new ActionsGroupNodeDto
                {
                    Id = WellKnown.Plugins.Deployment.Id,
                    Title = "RUN ONCE",
                    Variables = MapPackageVariable(executeDeploymentActionsVariable, isDynamicVariable)
                },
                new ActionsGroupNodeDto
                {
                    Id = WellKnown.Plugins.SystemConfiguration.Id,
                    Title = "RUN EVERY BOOT",
                    Variables = MapPackageVariable(executeSystemConfigurationActionsVariable)
                },
                new ActionsGroupNodeDto
                {
                    Id = WellKnown.Plugins.Security.Id,
                    Title = "SECURITY (Run every boot)",
                    Variables = MapPackageVariable(executeSecurityActionsVariable)
                }
            };

            // Action items built from the MSI install table template are left out of the tree.
            var actionsTree = GetActionGroups(groups, package,
                WellKnown.ActionItemTemplates.MsiInstallTableTemplate.Id);

            var mediaRevisionInfo = new MediaRevisionDto();

            Console.WriteLine(package.MediaRevision);

            // Media details are filled only when a revision with a non-empty MediaId is set.
            // Otherwise the DTO carries an empty MediaRevisionDto rather than null.
            if (package.MediaRevision != null && package.MediaRevision.MediaId != Guid.Empty)
            {
                var media = AmMediaInfo.GetMediaInfo(package.MediaRevision.MediaId);
                mediaRevisionInfo.MediaId = package.MediaRevision.MediaId;
                mediaRevisionInfo.RevisionNo = package.MediaRevision.RevisionNo;
                mediaRevisionInfo.SoftwareName = media.SoftwareName;
                mediaRevisionInfo.Vendor = media.Vendor;
                mediaRevisionInfo.Language = media.Language;
                mediaRevisionInfo.Version = media.Version;
            }

            // All lookups above run synchronously. Task.Run only wraps building the result object.
            return Task.Run(() => new PackageDetailsDto
            {
                ActionsTree = actionsTree,
                Id = package.Id,
                Name = package.Name,
                Description = package.Description,
                CategoryName = package.PackageCategory?.Name,
                CategoryId = package.PackageCategory == null ? "" : package.PackageCategory.Id.ToString(),
                MediaRevision = mediaRevisionInfo,
                VariableCount = package.GlobalVariables.Count + package.PrivateVariables.Count,
                EnvironmentId = package.EnvironmentInfo.Id
            });
        }

        private IEnumerable<ActionsGroupNodeDto> GetActionGroups(ActionsGroupNodeDto[] groups, AmPackage package,
            params Guid[] blackListGuids)
        {
            // A single counter is shared by all three levels and numbers nodes in pre-order. Each
            // initializer sets NodeIndex before its Children are built, and the inner ToList calls
            // run during the outer projection. Example: Deployment group 0, its set A 1, A's two
            // actions 2 and 3, set B 4, then the SystemConfiguration group 5.
            var nodeIndex = 0;
            var actionGroups = groups.Select(group => new ActionsGroupNodeDto
            {
                Id = group.Id,
                Title = group.Title,
                IsActionGroup = true,
                Level = 0,
                NodeIndex = nodeIndex++,
                ComponentType = ActionComponentType.ActionGroup,
                Enabled = group.Enabled,
                Variables = group.Variables,
                PluginId = group.Id,
                Children = package.ActionSets
                    .OrderBy(actionSet => actionSet.OrderNumber)
                    .Where(actionSet => actionSet.PluginId == group.Id)
                    .Select(actionSet => new ActionsSetNodeDto
                    {
                        Id = actionSet.Id,
                        Title = actionSet.Name,
                        OrderNumber = actionSet.OrderNumber,
                        IsActionSet = true,
                        Level = 1,
                        NodeIndex = nodeIndex++,
                        ComponentType = ActionComponentType.ActionSet,
                        FilterExpression = actionSet.FilterExpression,
                        Enabled = actionSet.Enabled,
                        HasNestedActionSets = actionSet.ActionSets.Any(),
                        PluginId = group.Id,
                        
                        Children = actionSet.ActionItems
                            .OrderBy(ai => ai.OrderNumber)
                            .Where(ai => ai.ActionItemTemplate != null && !blackListGuids.Contains(ai.ActionItemTemplate.Id))
                            .Select(ai => new ActionsNodeDto
                            {
                                PluginId = group.Id,
                                Id = ai.Id,
                                Title = ai.Name,
                                IsAction = true,
                                OrderNumber = ai.OrderNumber,
                                ComponentType = ActionComponentType.Action,
                                Level = 2,
                                NodeIndex = nodeIndex++,
                                
                                Description = ai.Description,
                                Enabled = ai.Enabled,
                                ActionItemTemplateId = ai.ActionItemTemplate?.Id,
                                ActionItemTemplateName = ai.ActionItemTemplate?.Name,
                                Variables = ai.Variables
                                    .OrderBy(variable => variable.DisplayOrderNumber)
                                    .Select(variable => new AmVariableModel
                                    {
                                        Name = variable.Name,
                                        Value = variable.VariableValue?.Value,
                                        Id = variable.Id.ToString(),
                                        Description = variable.Description,
                                        FriendlyName = variable.FriendlyName,
                                        Type = AmVariableTypeResolver.GetAmVariableType(variable.Type),
                                        IsRequired = variable.IsRequired
                                    }).ToList()
                            }).ToList()
                    }).ToList()
            });

            // Materializing once fixes the node numbering. Enumerating the lazy Select again would
            // keep incrementing the captured counter and give different indexes.
            return actionGroups.ToList();
        }

        private List<AmVariableModel> MapPackageVariable(params IAmVariable[] variables)
        {
            if (variables != null)
            {
                // Null variables are dropped, so a group's list may be shorter than the arguments
                // passed. For Deployment, it holds anywhere from zero to two entries.
                return variables.Where(var => var != null).Select(variable => variable.ToAmVariableModel())
                    .ToList();
            }

            return new List<AmVariableModel>();
        }

        private void SaveActionGroupBranch(Guid pluginId, IEnumerable<ActionsGroupNodeDto> actionsTree, AmPackage package, Guid environmentId)
        {
            // The group is found by PluginId. A missing group gives no children and a null group
            // for SetActionGroupValues.
            var plugin = actionsTree.FirstOrDefault(ac => ac.PluginId == pluginId);
            var children = plugin?.Children ?? new List<ActionsSetNodeDto>();
            var amPlugin = AmPlugin.GetPlugin(pluginId, environmentId);
            // A plugin id outside the three known plugins leaves id as Guid.Empty.
            Guid id = default;

            if (pluginId == WellKnown.Plugins.Deployment.Id)
            {
                id = WellKnown.Plugins.Deployment.ExecuteDeploymentActionsVariable.Id;
            }

            if (pluginId == WellKnown.Plugins.SystemConfiguration.Id)
            {
                id = WellKnown.Plugins.SystemConfiguration.ExecuteSystemConfigurationActionsVariable.Id;
            }

            if (pluginId == WellKnown.Plugins.Security.Id)
            {
                id = WellKnown.Plugins.Security.ExecuteSecurityActionsVariable.Id;
            }

            SetActionGroupValues(amPlugin, plugin, package, id);

            foreach (var actionSet in children)
            {
                // Action sets are recreated from the DTO rather than updated in place. The DTO id
                // is kept so that nested sets captured earlier can find their parent again.
                var newActionSet = AmActionSet.NewActionSet();
                SetActionSetFields(actionSet, newActionSet);
                newActionSet.Id = actionSet.Id;
                newActionSet.OrderNumber = actionSet.OrderNumber;
                newActionSet.PluginId = pluginId;
                var actionItems = actionSet.Children;

                // Each item's variables are written, and any uploads are imported, while the set
                // is being built.
                foreach (var clAction in actionItems)
                {
                    CreateActionItem(package, environmentId, newActionSet, clAction);
                }

                package.ActionSets.Add(newActionSet);

            }

        }

        /// <summary>
        /// Writes the group's execute flag as an override on the package, looked up by the plugin's
        /// global variable with wellKnownId. The client's value is matched by comparing the
        /// variable id string with wellKnownId.ToString(), which is lowercase and hyphenated, and
        /// the comparison is case-sensitive.
        /// </summary>
        public void SetActionGroupValues(AmPlugin plugin, ActionsGroupNodeDto actionGroup, AmPackage package,
            Guid wellKnownId)
        {
            var actionGroupEnabled = plugin.GlobalVariables.FirstOrDefault(variable => variable.Id == wellKnownId);

            var actionGroupEnabledOverride = AmOverriddenVariable.OverrideVariable(actionGroupEnabled);
            // A null group, null variable list or no matching entry defaults the value to false.
            actionGroupEnabledOverride.Value = actionGroup?.Variables?.FirstOrDefault(variable => variable.Id == wellKnownId.ToString())?.Value ?? false;

            // Only one override per origin variable is kept. An existing one is updated rather
            // than added again.
            var overridenVariable = package.OverriddenVariables.FirstOrDefault(variable =>
                variable.OriginId == actionGroupEnabledOverride.OriginId);

            if (overridenVariable == null)
            {
                package.OverriddenVariables.Add(actionGroupEnabledOverride);
            }
            else
            {
                try
                {
                    // When the group or its matching variable is null, this dereference throws.
                    // The catch then sets false, which matches the default used for a new
                    // override.
                    overridenVariable.Value = actionGroup.Variables
                        .FirstOrDefault(variable => variable.Id == wellKnownId.ToString()).Value;
                }
                catch (System.Exception)
                {
                    overridenVariable.Value = false;
                }


            }
        }

        private void SetActionSetFields(ActionsSetNodeDto source, AmActionSet target)
        {
            // Copies only the editable fields. Id and PluginId are set by the caller.
            target.OrderNumber = source.OrderNumber;
            target.Enabled = source.Enabled;
            target.FilterExpression = source.FilterExpression;
            target.Name = source.Title;
        }

        private void CreateActionItem(AmPackage package, Guid environmentId, AmActionSet actionSet, ActionsNodeDto clAction)
        {
            // The template is looked up by the node's template id. A null id becomes Guid.Empty.
            var actionItemTemplate = AmActionItemTemplate.GetActionItemTemplate(clAction.ActionItemTemplateId.GetValueOrDefault(), 
                environmentId);

            // The template builds the item with its own variable set. Only variables whose names
            // match the posted ones, ignoring case, get values. Posted variables with no match are
            // ignored.
            var actionItem = actionItemTemplate.CreateInstance(package, actionSet);

            actionItem.Name = clAction.Title;
            actionItem.Id = clAction.Id;
            actionItem.Description = clAction.Description;
            actionItem.Enabled = clAction.Enabled;
            actionItem.OrderNumber = clAction.OrderNumber;

            foreach (var clActionVariable in clAction.Variables)
            {
                var amActionItemVariable = actionItem.Variables.FirstOrDefault(v =>
                    string.Equals(v.Name, clActionVariable.Name, StringComparison.OrdinalIgnoreCase));

                if (amActionItemVariable != null)
                {
                    // The posted value is converted from its JSON form to the variable's declared
                    // type before it is assigned.
                    var convertedValue =
                        AM.Web.Utilities.JsonUtilities.ConvertToObject(clActionVariable.Value, amActionItemVariable.Type);
                    amActionItemVariable.Value = convertedValue;

                    if (clActionVariable is AmImportedFileVariableModel importedFileVariableModel)
                    {
                        // The direct cast requires the converted value to be null or an
                        // ImportedFileSystemObject. The package id is stamped on it so the import
                        // is filed under this package.
                        var value = (ImportedFileSystemObject)convertedValue;

                        if (value != null)
                        {
                            value.PackageGuid = package.Id;
                        }

                        // Called even when the converted value is null, so the uploads are still
                        // deleted.
                        HandleUploads(importedFileVariableModel, convertedValue as ImportedFileSystemObject, environmentId);
                    }
                }
            }
        }

        private void HandleUploads(AmImportedFileVariableModel importedFileVariableModel, ImportedFileSystemObject importedFileSystemObject, Guid environmentId)
        {
            // The uploaded content sits in a temp folder named after the imported object's id. The
            // client-supplied file name is resolved inside that folder only.
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;

            if (importedFileSystemObject != null)
            {
                var id = importedFileSystemObject.Id;
                var tempPath = AmTemp.GetTempPath(id.ToString());

                if (importedFileSystemObject is ImportedFolder folder)
                {
                    var folderPath = CombineWithinFolder(tempPath, importedFileVariableModel.UploadInfo.UploadedFileName);
                    // A folder is imported as a whole. A file is imported with its extension
                    // filter. Both use the package id and object id stamped above.
                    repository.ImportFolder(folderPath,folder.PackageGuid, folder.Id);
                }

                else if (importedFileSystemObject is ImportedFile file)
                {
                    var filePath = CombineWithinFolder(tempPath, importedFileVariableModel.UploadInfo.UploadedFileName);
                    repository.ImportFile(filePath, file.ExtensionFilter, file.PackageGuid, file.Id);
                }
            }

            // Uploads are deleted after the import, whether or not anything was imported.
            foreach (var uploadId in importedFileVariableModel.UploadInfo.UploadIds)
            {
                _amFileService.Delete(uploadId);
            }
        }

        /// <summary>
        /// Resolves relativePath against baseFolder and throws unless the result lies strictly
        /// inside it. For example, with base C:\tmp\abc, the name "..\x" resolves to C:\tmp\x and
        /// is rejected. An absolute name also replaces the base in Path.Combine and fails the
        /// check. An empty name or "." resolves to the base itself, which fails too.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            var basePath = System.IO.Path.GetFullPath(baseFolder);
            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, relativePath));
            // The trailing separator in the prefix stops a sibling such as C:\tmp\abc2 from
            // passing as inside C:\tmp\abc. The comparison ignores case.
            var prefix = basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
                ? basePath
                : basePath + System.IO.Path.DirectorySeparatorChar;

            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The uploaded file name must refer to a location inside the upload folder.", nameof(relativePath));
            }

            return fullPath;
        }

        /// <summary>
        /// Pairs a top-level action set id with the collection object holding its nested sets. That
        /// collection is what gets re-added after the package's set list is cleared.
        /// </summary>
        struct NestedActionSet
        {
            public Guid ParentId { get; }
            public AmActionSets ChildActionSets { get; }

            public NestedActionSet(Guid id, AmActionSets actionSets)
            {
                ParentId = id;
                ChildActionSets = actionSets;
            }
        }

        private async Task<PackageDetailsDto> GetRemotePackageDetails(Guid serverId, Guid environmentId, Guid packageId,
            AmAuthorizationContext authorizationContext)
        {
            // The client is created from the caller's authorization context and disposed after the
            // call.
            using (var httpClient = new TokenHttpClient(authorizationContext))
            {
                try
                {
                    var remoteServer = _remoteServerConfigurationService.GetAmServer(serverId);
                    // The remote address and the route are joined with a single slash. An address
                    // that ends in a slash gives a double slash.
                    var response =
                        await httpClient.GetAsync(remoteServer.Address + "/" +
                                                  AmRoutes.GetEnvironmentPackage(environmentId, packageId));

                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<PackageDetailsDto>(json);
                    }

                    // A non-success status is thrown here and then rewrapped by the catch below.
                    // Every failure surfaces with the same message, with the original exception as
                    // its inner exception.
                    throw new Exception("Cannot retrieve remote package details.");
                }
                catch (Exception e)
                {
                    throw new Exception("Cannot retrieve remote package details.", e);
                }

            }
        }

        /// <summary>
        /// Works like SetActionGroupValues, but forces the group's execute flag to true. Guid.Parse
        /// throws FormatException on a malformed environment id.
        /// </summary>
        private void EnableActionGroup(AmPackage package, string environmentId, Guid pluginId)
        {
            var plugin = AmPlugin.GetPlugin(pluginId, System.Guid.Parse(environmentId));

            // A plugin id outside the three known plugins leaves this as Guid.Empty.
            Guid executeActionsId = default;

            if (pluginId == WellKnown.Plugins.Deployment.Id)
            {
                executeActionsId = WellKnown.Plugins.Deployment.ExecuteDeploymentActionsVariable.Id;
            }

            if (pluginId == WellKnown.Plugins.SystemConfiguration.Id)
            {
                executeActionsId = WellKnown.Plugins.SystemConfiguration.ExecuteSystemConfigurationActionsVariable.Id;
            }

            if (pluginId == WellKnown.Plugins.Security.Id)
            {
                executeActionsId = WellKnown.Plugins.Security.ExecuteSecurityActionsVariable.Id;
            }

            var actionGroupEnabled = plugin.GlobalVariables.FirstOrDefault(variable => variable.Id == executeActionsId);

            var actionGroupEnabledOverride = AmOverriddenVariable.OverrideVariable(actionGroupEnabled);
            actionGroupEnabledOverride.Value = true;


            // An existing override for the same origin is updated to true instead of being
            // duplicated.
            var overriddenVariable = package.OverriddenVariables.FirstOrDefault(variable =>
                variable.OriginId == actionGroupEnabledOverride.OriginId);

            if (overriddenVariable == null)
            {
                package.OverriddenVariables.Add(actionGroupEnabledOverride);
            }
            else
            {
                try
                {
                    overriddenVariable.Value = true;
                }
                catch (System.Exception)
                {
                    overriddenVariable.Value = false;
                }


            }


        }

        #endregion
    }
}
