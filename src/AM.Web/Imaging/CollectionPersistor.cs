/*
 * Turns an image-management request from the web model into a saved collection: it loads or
 * creates the collection, writes plugin settings as collection-level overridden variables,
 * replaces its package and layer lists, and then saves it. The per-plugin override helpers all
 * funnel into OverrideVariableOnCollectionLevel, where a non-null value adds or updates an
 * override and a null value removes it, so model fields left null fall back to what the plugin
 * itself holds. Plugin-level defaults for the imaging plugin, and hypervisor variables missing
 * from the plugin, are written before the matching overrides are attached. Other public methods
 * create a computer for a persisted collection and override its template NetBIOS name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Data.Manager.Images.Scheduling;
using AM.Data.WellKnown;
using AM.Data.WellKnown.Interfaces;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Imaging.Extensions;
using AM.Web.Models.Imaging.PartialObjects;
using AM.Web.Models.Utilities;
using AM.Web.Services.File;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Extensions;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Types;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Imaging
{
    /// <summary>
    /// Holds one variables handler and one file service for its lifetime and keeps no per-request
    /// state, so one instance can persist several models one after another.
    /// </summary>
    public class CollectionPersistor
    {
        #region SCOPED VARIBALES
        /// <summary>
        /// Used only when an overridden variable is of an imported file or folder type, to import
        /// the submitted object before it is stored as the override value.
        /// </summary>
        private AM.Web.Services.File.IFileVariableService FileVariableService { get; }
        #endregion

        #region CONSTANTS

        private const string ShutdownCommand = "shutdown.exe";
        private const string ShutdownCommandArgs = "-s -t 10 -f";
        private const string SnapshotCommand = "cmd";
        private const string SnapshotCommandArgs = "/c echo nothing";
        private const string SealCommandDoNothing = "";

        /// <summary>
        /// Resolves a plugin variable by id in the context of a collection; every override below
        /// looks its target variable up through this handler first.
        /// </summary>
        private readonly ImageCreationPluginVariablesHandler _variablesHandler;
        #endregion

        public CollectionPersistor(AM.Web.Services.File.IFileVariableService fileVariableService)
        {
            this.FileVariableService = fileVariableService;
            _variablesHandler = new ImageCreationPluginVariablesHandler();
        }

        #region Persist

        /// <summary>
        /// Order matters: the collection must exist before overrides, packages and layers can be
        /// attached, and the single Save at the end writes all of them together, including every
        /// change made to an existing collection.
        /// </summary>
        public AmCollection PersistCollection(ImageManagementModel imageManagementModel)
        {
            var collection = GetCollection(imageManagementModel.RecipeSelection, imageManagementModel.EnvironmentId, imageManagementModel.AuthorUserName);
            SetVariablesOnCollectionLevel(imageManagementModel.EnvironmentId, collection, imageManagementModel);
            AddPackagesToCollection(imageManagementModel.EnvironmentId, collection, imageManagementModel.PackageList);
            AddLayersToCollection(imageManagementModel.EnvironmentId, collection, imageManagementModel.LayerList);

            collection.Save();
            return collection;
        }

        /// <summary>
        /// OverrideAuthor is set along with both author fields, and they are reset on every
        /// persist, so an edit by another user replaces the original author as well as the
        /// last-modified name.
        /// </summary>
        private static void SetAuthors(AmCollection collection, string author)
        {
            collection.Metadata.SetAuthor(author);
            collection.Metadata.SetLastModifiedBy(author);
            collection.Metadata.OverrideAuthor = true;
        }

        /// <summary>
        /// A new collection is saved here at once, before any override is attached; an existing
        /// collection is only changed in memory and relies on the final Save in PersistCollection.
        /// Both paths bind the collection to the golden-image event map and overwrite name and
        /// description from the selection.
        /// </summary>
        private static AmCollection GetCollection(RecipeSelectionModel recipeSelection, Guid environmentId, string author)
        {
            if (recipeSelection.IsNew)
            {
                var collection = AmCollection.NewCollection(environmentId);
                collection.Name = recipeSelection.Name;
                collection.Description = recipeSelection.Description;
                collection.EventMapId = AmEventMap.GetGoldenImageEventMapId();
                SetAuthors(collection, author);
                collection.Save();

                return collection;
            }

            var existingCollectionId = recipeSelection.Id;
            var existingCollection = AmCollection.GetCollection(existingCollectionId, environmentId);
            existingCollection.Name = recipeSelection.Name;
            existingCollection.Description = recipeSelection.Description;
            existingCollection.EventMapId = AmEventMap.GetGoldenImageEventMapId();
            SetAuthors(existingCollection, author);

            return existingCollection;
        }

        /// <summary>
        /// The imaging defaults are written to the plugin first so the plugin holds values for the
        /// scheduling and capture variables before the collection overrides for them are set
        /// further down; the two enable calls then switch deployment and system configuration on
        /// for every persisted collection.
        /// </summary>
        private void SetVariablesOnCollectionLevel(Guid environmentId, AmCollection collection, ImageManagementModel imageManagementModel)
        {
            SetImagingPluginDefaultSettings(environmentId);
            SetHypervisorPluginVariables(environmentId, collection, imageManagementModel.VirtualMachineModel, imageManagementModel.TargetPlatform, imageManagementModel.Credentials);
            SetSystemConfigurationVariables(environmentId, collection, imageManagementModel.CollectionOuPath);
            SetCaptureImageSettings(environmentId, collection, imageManagementModel.ImageCapture);
            SetSccmPluginVariables(environmentId, collection, imageManagementModel.SccmConfiguration);
            SetDeploymentPluginVariables(environmentId, collection, imageManagementModel.WindowsUpdatesConfiguration);
            EnableDeploymentPluginVariables(environmentId, collection);
            EnableSystemConfigurationPluginVariables(environmentId, collection);
            SetImageSchedulingVariables(environmentId, collection, imageManagementModel.ImageSchedulingConfiguration);
        }

        /// <summary>
        /// A null list leaves the current packages untouched, while an empty list clears them all;
        /// otherwise the list is rebuilt from scratch, so a package dropped from the model
        /// disappears from the collection. Guid.Parse throws a FormatException when an id is not a
        /// valid GUID, leaving the collection half rebuilt in memory.
        /// </summary>
        private void AddPackagesToCollection(Guid environmentId, AmCollection collection, List<AmVariablesContainerModel> packageList)
        {
            if (null == packageList)
            {
                return;
            }

            // Clearing before adding keeps the stored list equal to the submitted one instead of
            // appending duplicates on each save.
            collection.CollectionPackages.Clear();
            foreach (var modelPackage in packageList)
            {
                var amPackage = AmPackage.GetPackage(Guid.Parse(modelPackage.Id), environmentId);
                // The order number comes straight from the model, so two entries sharing a number
                // are both kept with the same position.
                collection.CollectionPackages.Add(new AmEntityPackage(amPackage, modelPackage.OrderNumber));
            }
        }

        /// <summary>
        /// Follows the same rules as the package list: null keeps the current layers, empty removes
        /// them, anything else replaces them in the submitted order.
        /// </summary>
        private void AddLayersToCollection(Guid environmentId, AmCollection collection, List<AmVariablesContainerModel> layerList)
        {
            if (null == layerList)
            {
                return;
            }

            collection.CollectionLayers.Clear();
            foreach (var modelLayer in layerList)
            {
                var amLayer = AmLayer.GetLayer(Guid.Parse(modelLayer.Id), environmentId);
                collection.CollectionLayers.Add(new AmCollectionLayer(amLayer, modelLayer.OrderNumber));
            }
        }
        #endregion

        #region Create Computer

        /// <summary>
        /// The computer name is the hypervisor VM name variable as resolved for this collection, or
        /// the collection name when that value is an empty string. For example, a VM name of "" on
        /// a collection named "Win10Base" yields a computer named "Win10Base".
        /// </summary>
        public AmComputer CreateAmComputerForCollection(Guid environmentId, AmCollection collection)
        {
            var vmNameVariable = _variablesHandler.GetHypervisorVariable(collection, WellKnown.Plugins.Hypervisor.VmNameVariable.Id, true);

            // The hard cast throws InvalidCastException if the stored value is not a string; a
            // null value passes the cast and, since null does not equal string.Empty, is handed on
            // as the computer name.
            string vmName = (string) vmNameVariable.Value;
            var computerName = (vmName == string.Empty) ? collection.Name : vmName;

            var computerPersistor = new ComputerPersistor();
            return computerPersistor.CreateComputer(environmentId, collection.Id, computerName);
        }
        #endregion

        #region Imaging Plugin

        /// <summary>
        /// Writes environment-wide defaults on the imaging plugin itself rather than on the
        /// collection, so these calls touch every collection in the environment that does not
        /// override the same variables.
        /// </summary>
        private void SetImagingPluginDefaultSettings(Guid environmentId)
        {
            var imagingPluginObject = AmPlugin.GetPlugin(WellKnown.Plugins.Imaging.Id, environmentId);

            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.ShutdownMachineVariable, typeof(bool),
                true);

            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.CreateSnapshotAfterSealCommandVariable, typeof(bool),
                false);

            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.ImageFinalizationAction,
                typeof(AutomationMachine.Data.Types.List),
                ImageCaptureModelConversions.ToAmVariableValue(ImageFinalizationActionType.DoNothing));

            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.EnableScheduledImageBuildVariable, typeof(bool),
                false);

            // The default start time is the UTC time of this call, so each persist refreshes it to
            // the current moment.
            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.ImageBuildStartTimeVariable,
                typeof(string), ImageSchedulingModelConversions.ToAmVariableValue(DateTime.UtcNow));

            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.ImageBuildRegularityVariable,
                typeof(AutomationMachine.Data.Types.List),
                ImageSchedulingModelConversions.ToAmVariableValue(TaskRegularity.Daily));

            // A recurrence of "1" combined with the daily regularity above means one build per day
            // by default.
            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.ImageBuildRecurrenceVariable,
                typeof(string), "1");

            // Defaults to all seven days, so a weekly schedule chosen without picking days still
            // covers the whole week.
            imagingPluginObject.SetPluginVariableDefaultValue(
                environmentId, WellKnown.Plugins.Imaging.ImageBuildWeekDaysVariable,
                typeof(string),
                WeekDaysConverter.ConvertToString(new List<DayOfWeek>()
                {
                    DayOfWeek.Monday,
                    DayOfWeek.Tuesday,
                    DayOfWeek.Wednesday,
                    DayOfWeek.Thursday,
                    DayOfWeek.Friday,
                    DayOfWeek.Saturday,
                    DayOfWeek.Sunday
                }));
        }
        #endregion

        #region Hypervisor Plugin

        /// <summary>
        /// Each hypervisor value from the model becomes a collection override, and a null model
        /// value removes the override. Variables that may be missing from the plugin are first
        /// created there with a default, because the override lookup passes throwException: true.
        /// </summary>
        private void SetHypervisorPluginVariables(Guid environmentId, AmCollection collection, VirtualMachineModel virtualMachineModel, TargetPlatformModel targetPlatformModel, ImageCreationConfigurationModel credentialsModel)
        {
            var hypervisorPlugin = WellKnown.Plugins.Hypervisor;
            var hypervisorPluginObject = AmPlugin.GetPlugin(hypervisorPlugin.Id, environmentId);

            OverrideHypervisorPluginVariableOnCollectionLevel(environmentId, collection, WellKnown.Plugins.Hypervisor.VmNameVariable.Id, virtualMachineModel.VmName);

            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.VmCpuConfigurationVariable.Id,
                virtualMachineModel.Cpu);
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.VmMemoryConfigurationVariable.Id,
                virtualMachineModel.Memory);
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.HostNameVariable.Id,
                virtualMachineModel.Host);
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.NetworkNameVariable.Id,
                virtualMachineModel.Network);
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.StorageNameVariable.Id,
                virtualMachineModel.Storage);

            // Workaround: On the customer side, we cant rely on the existence of an items in the DB as the DB seed used for the customer is from an earlier time, and is missing the new variables added (since the DB seed is out of sync with the development DB).
            CreateHypervisorPluginVariableIfDoesntExist(
                environmentId, hypervisorPluginObject, hypervisorPlugin.CreateVmFromOptionVariable,
                typeof(AutomationMachine.Data.Types.List), GetCreateVmFromDefaultValue());
            // A fresh list is built here rather than reusing the default passed above, so changing
            // its Value does not touch the object stored on the plugin. If the model asks for the
            // VirtualDisk option, this list keeps both possible values and selects VirtualDisk.
            var createFromList = GetCreateVmFromDefaultValue();
            if (virtualMachineModel.CreateFromOption != null)
            {
                createFromList.Value = virtualMachineModel.CreateFromOption;
            }

            // A null option passes null, removing any earlier override so the collection falls
            // back to the plugin default of Template.
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.CreateVmFromOptionVariable.Id,
                ((virtualMachineModel.CreateFromOption == null) ? null : createFromList));

            // Workaround: On the customer side we cant rely on the existence of an items in the DB as the DB seed used for the customer is
            //  from an earlier time, and is missing some new variables added (since the DB seed is out of sync with the development DB)
            CreateHypervisorPluginVariableIfDoesntExist(
                environmentId, hypervisorPluginObject, hypervisorPlugin.VirtualDiskNameVariable,
                typeof(string),
                string.Empty);
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection,
                hypervisorPlugin.VirtualDiskNameVariable.Id, virtualMachineModel.VirtualDisk);

            // Workaround: On the customer side we cant rely on the existence of items in the DB as the DB seed used for the customer is from an earlier time, and is missing some new variables added (since the DB seed is out of sync with the development DB)
            CreateHypervisorPluginVariableIfDoesntExist(
                environmentId, hypervisorPluginObject, hypervisorPlugin.GuestOperatingSystemNameVariable,
                typeof(string),
                "windows9Server64Guest");
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection,
                hypervisorPlugin.GuestOperatingSystemNameVariable.Id, virtualMachineModel.GuestOperatingSystem);

            // Workaround: On the customer side we cant rely on the existence of items in the DB as the DB seed used for the customer is
            //      from an earlier time, and is missing some new variables added (since the DB seed is out of sync with the development DB).
            CreateHypervisorPluginVariableIfDoesntExist(
                environmentId, hypervisorPluginObject, hypervisorPlugin.GuestOperatingSystemFirmwareVariable,
                typeof(AutomationMachine.Data.Types.List), GetGuestOsFirmwareDefaultValue());
            // Same pattern as the create-from option: a separate list with BIOS and EFI as
            // choices, with the model's firmware chosen when given and the override removed when
            // it is null.
            var windowsFirmware = GetGuestOsFirmwareDefaultValue();
            if (virtualMachineModel.GuestOsFirmware != null)
            {
                windowsFirmware.Value = virtualMachineModel.GuestOsFirmware;
            }

            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection,
                hypervisorPlugin.GuestOperatingSystemFirmwareVariable.Id,
                ((virtualMachineModel.GuestOsFirmware == null) ? null : windowsFirmware));

            // necessary since CreateHypervisorPluginVariableIfDoesntExist ignores the value of variable if it already exists in the hypervisor plugin!
            CreateHypervisorPluginVariableIfDoesntExist(
                environmentId, hypervisorPluginObject, hypervisorPlugin.EfiSecureBootVariable,
                typeof(bool),
                true);
            // The model value is passed as is, so a null here removes the override and the
            // collection falls back to the plugin value.
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection,
                hypervisorPlugin.EfiSecureBootVariable.Id, virtualMachineModel.EfiSecureBootEnabled);

            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.TemplateNameVariable.Id,
                virtualMachineModel.Template);

            // Credentials are dropped only when both account and password are null; if either one
            // is set, a Credentials object is built with the other left null.
            var credentials =
                credentialsModel.LocalAdminAccount == null && credentialsModel.LocalAdminPassword == null
                    ? null
                    : new Credentials(credentialsModel.LocalAdminAccount, credentialsModel.LocalAdminPassword);
            OverrideHypervisorPluginVariableOnCollectionLevel(
                environmentId, collection, hypervisorPlugin.LocalAdminCredentialsVariable.Id, credentials);
        }

        /// <summary>
        /// Builds a new list on every call with Template and VirtualDisk as allowed values and
        /// Template selected, so callers can change the returned object freely.
        /// </summary>
        private AutomationMachine.Data.Types.List GetCreateVmFromDefaultValue()
        {
            return new AutomationMachine.Data.Types.List(
                possibleValues: new[] {
                    CreateFromOption.Template.Name,
                    CreateFromOption.VirtualDisk.Name
                }, 
                value: CreateFromOption.Template.Name);
        }

        /// <summary>
        /// The firmware names are upper-cased, so if the enum prints "Efi" the stored value is
        /// "EFI"; EFI is both an allowed value and the selected default.
        /// </summary>
        private AutomationMachine.Data.Types.List GetGuestOsFirmwareDefaultValue()
        {
            var efiValue = GuestOsFirmwareType.Efi.ToString().ToUpper();
            return new AutomationMachine.Data.Types.List(
                possibleValues: new string []{
                    GuestOsFirmwareType.Bios.ToString().ToUpper(), 
                    efiValue
                }, 
                value: efiValue); 
        }

        /// <summary>
        /// When the plugin lacks the variable, it is added as a static variable whose override
        /// rules include the collection scope, which is what allows the collection-level override
        /// that follows. An existing variable is left completely unchanged, including its value.
        /// </summary>
        private void CreateHypervisorPluginVariableIfDoesntExist(Guid environmentId, AmPlugin hypervisorPluginObject, IWellKnownVariable variable, Type type, object value)
        {
            var existingHypervisorVariable = hypervisorPluginObject.GlobalVariables.GetItem(variable.Id);
            if (existingHypervisorVariable == null)
            {
                var newHypervisorVariable = AmVariable.NewAmVariable(environmentId);
                newHypervisorVariable.Id = variable.Id;
                newHypervisorVariable.Name = variable.Name;
                newHypervisorVariable.FriendlyName = variable.FriendlyName;
                newHypervisorVariable.OriginId = hypervisorPluginObject.Id;
                newHypervisorVariable.VariableScope = VariableScope.Static;
                newHypervisorVariable.OverrideRules.Add(Scope.Collection);
                newHypervisorVariable.Type = type;
                newHypervisorVariable.Value = value;

                hypervisorPluginObject.GlobalVariables.Add(newHypervisorVariable);
            }

            // Save is called whether or not a variable was added.
            hypervisorPluginObject.Save();
        }

        #endregion

        #region System Configuration Plugin

        /// <summary>
        /// Looks the OU path variable up and overrides it directly; a null path removes the
        /// collection's override so the plugin value applies again.
        /// </summary>
        private void SetSystemConfigurationVariables(Guid environmentId, AmCollection collection, string collectionOuPath)
        {
            var systemConfigurationPlugin = WellKnown.Plugins.SystemConfiguration;
            var collectionOuPathVariable = _variablesHandler.GetSystemConfigurationPluginVariable(collection, systemConfigurationPlugin.CollectionOuPathVariable.Id);
            OverrideVariableOnCollectionLevel(environmentId, collection, collectionOuPathVariable, collectionOuPath);
        }

        /// <summary>
        /// Always overrides the enable flag to true, whatever the plugin-level value is.
        /// </summary>
        private void EnableSystemConfigurationPluginVariables(Guid environmentId, AmCollection collection)
        {
            var systemConfiguration = WellKnown.Plugins.SystemConfiguration;

            var systemPluginVar = _variablesHandler.GetSystemConfigurationPluginVariable(collection, systemConfiguration.EnableSystemConfigurationVariable.Id);
            OverrideVariableOnCollectionLevel(environmentId, collection, systemPluginVar, true);
        }
        #endregion


        #region Capture Image Variables

        /// <summary>
        /// Automatic image creation and removing the agent after first boot are always forced on;
        /// the remaining settings come from the capture details, where each null field removes its
        /// override.
        /// </summary>
        private void SetCaptureImageSettings(Guid environmentId, AmCollection collection, ImageCaptureDetails imageCaptureDetails)
        {
            var imagingPlugin = WellKnown.Plugins.Imaging;

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.EnableAutomaticImageCreationVariable.Id, true);

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.RemoveAmAfterFirstBootVariable.Id, true);

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.SealCommandVariable.Id, imageCaptureDetails.SealCommand);

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.SealCommandParametersVariable.Id, imageCaptureDetails.SealCommandArguments);

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.WaitForSealCommandVariable.Id, imageCaptureDetails.WaitForSealCmd);

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.ShutdownMachineVariable.Id, imageCaptureDetails.ShouldShutdown);

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.CreateSnapshotAfterSealCommandVariable.Id, imageCaptureDetails.ShouldCreateSnapshot);

            // The null-conditional operator turns a missing finalization action into null, which
            // removes the override and falls back to the DoNothing default written on the plugin.
            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.ImageFinalizationAction.Id, imageCaptureDetails.ImageFinalizationAction?.ToAmVariableValue());
        }

        #endregion
        
        #region SCCM Plugin Variables

        /// <summary>
        /// Returns without any change when the configuration is null or has no server, leaving any
        /// earlier SCCM overrides in place. With a server set, host and credentials are both
        /// written, and the credentials object is built even when user and password are null.
        /// </summary>
        public void SetSccmPluginVariables(Guid environmentId, AmCollection collection, SccmProgramsQuerySettings sccmConfiguration)
        {
            if (string.IsNullOrEmpty(sccmConfiguration?.Server))
            { 
                return;
            }
            var sccmPlugin = WellKnown.Plugins.SccmConnector;
            var sccmCredentials = new Credentials(sccmConfiguration.User, sccmConfiguration.Password);

            OverrideSccmPluginVariableOnCollectionLevel(
                environmentId, collection, sccmPlugin.SccmServerHostVariable.Id,
                sccmConfiguration.Server);
            OverrideSccmPluginVariableOnCollectionLevel(
                environmentId, collection, sccmPlugin.SccmServerCredentialsVariable.Id,
                sccmCredentials);
        }
        #endregion

        #region Deployment Plugin Variables

        /// <summary>
        /// Copies the five Windows Update options one to one into deployment overrides; a null
        /// option from the model removes the matching override.
        /// </summary>
        private void SetDeploymentPluginVariables(Guid environmentId, AmCollection collection, WindowsUpdatesConfigurationModel windowsUpdatesConfiguration)
        {
            var deploymentPlugin = WellKnown.Plugins.Deployment;

            OverrideDeploymentPluginVariableOnCollectionLevel(
                environmentId, collection, deploymentPlugin.AutoinstallWuVariable.Id,
                windowsUpdatesConfiguration.AutoinstallWindowsUpdates);
            OverrideDeploymentPluginVariableOnCollectionLevel(
                environmentId, collection, deploymentPlugin.ManageWuServiceVariable.Id,
                windowsUpdatesConfiguration.ManageWindowsUpdatesService);
            OverrideDeploymentPluginVariableOnCollectionLevel(
                environmentId, collection, deploymentPlugin.IncludeRecommendedUpdatesVariable.Id,
                windowsUpdatesConfiguration.IncludeRecommendedUpdates);
            OverrideDeploymentPluginVariableOnCollectionLevel(
                environmentId, collection, deploymentPlugin.IncludeOtherUpdatesVariable.Id,
                windowsUpdatesConfiguration.IncludeOtherUpdates);
            OverrideDeploymentPluginVariableOnCollectionLevel(
                environmentId, collection, deploymentPlugin.EnableMicrosoftUpdateVariable.Id,
                windowsUpdatesConfiguration.EnableMicrosoftUpdate);
        }

        /// <summary>
        /// Always forces deployment on for the collection, so it is written after the Windows
        /// Update options in SetVariablesOnCollectionLevel.
        /// </summary>
        private void EnableDeploymentPluginVariables(Guid environmentId, AmCollection collection)
        {
            var deploymentPlugin = WellKnown.Plugins.Deployment;

            var deploymentPluginVariable = _variablesHandler.GetDeploymentPluginVariable(collection, deploymentPlugin.EnableDeploymentVariable.Id);
            OverrideVariableOnCollectionLevel(environmentId, collection, deploymentPluginVariable, true);
        }
        #endregion

        #region Image Scheduling Configuration

        /// <summary>
        /// Each scheduling field is optional: a null value removes its override and lets the plugin
        /// default written by SetImagingPluginDefaultSettings apply.
        /// </summary>
        private void SetImageSchedulingVariables(Guid environmentId, AmCollection collection, ImageSchedulingConfigurationModel imageSchedulingConfiguration)
        {
            var imagingPlugin = WellKnown.Plugins.Imaging;

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.EnableScheduledImageBuildVariable.Id,
                imageSchedulingConfiguration.SchedulingEnabled);

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.ImageBuildStartTimeVariable.Id,
                imageSchedulingConfiguration.StartTime?.ToAmVariableValue());

            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.ImageBuildRegularityVariable.Id,
                imageSchedulingConfiguration.Regularity?.ToAmVariableValue());

            // The recurrence is stored as text, so a recurrence of 3 is saved as "3", matching the
            // string default of "1".
            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.ImageBuildRecurrenceVariable.Id,
                imageSchedulingConfiguration.BuildRecurrence?.ToString());

            // The (string) cast gives the conditional a string type for both branches; null
            // weekdays remove the override instead of storing an empty day list.
            OverrideImagingPluginVariableOnCollectionLevel(
                environmentId, collection,
                imagingPlugin.ImageBuildWeekDaysVariable.Id,
                imageSchedulingConfiguration.WeekDays == null
                    ? (string) null : WeekDaysConverter.ConvertToString(imageSchedulingConfiguration.WeekDays));
        }

        #endregion

        #region Override Variables

        /// <summary>
        /// Passes throwException: true to the handler, which the system configuration, SCCM and
        /// deployment lookups do not pass.
        /// </summary>
        private void OverrideHypervisorPluginVariableOnCollectionLevel(Guid environmentId, AmCollection collection,
            Guid variableId, object newVariableValue)
        {
            var variableToOverride = _variablesHandler.GetHypervisorVariable(collection, variableId,
                throwException: true);
            OverrideVariableOnCollectionLevel(environmentId, collection, variableToOverride, newVariableValue);
        }

        private void OverrideSystemConfigurationPluginVariableOnCollectionLevel(Guid environmentId, AmCollection collection,
            Guid variableId, object newVariableValue)
        {
            var variableToOverride = _variablesHandler.GetSystemConfigurationPluginVariable(collection, variableId);
            OverrideVariableOnCollectionLevel(environmentId, collection, variableToOverride, newVariableValue);
        }

        private void OverrideImagingPluginVariableOnCollectionLevel(Guid environmentId, AmCollection collection,
            Guid variableId, object newVariableValue)
        {
            var variableToOverride = _variablesHandler.GetImagingPluginVariable(collection, variableId,
                throwException: true);
            OverrideVariableOnCollectionLevel(environmentId, collection, variableToOverride, newVariableValue);
        }

        private void OverrideSccmPluginVariableOnCollectionLevel(Guid environmentId, AmCollection collection,
            Guid variableId, object newVariableValue)
        {
            var variableToOverride = _variablesHandler.GetSccmPluginVariable(collection, variableId);
            OverrideVariableOnCollectionLevel(environmentId, collection, variableToOverride, newVariableValue);
        }

        private void OverrideDeploymentPluginVariableOnCollectionLevel(Guid environmentId, AmCollection collection,
            Guid variableId, object newVariableValue)
        {
            var variableToOverride = _variablesHandler.GetDeploymentPluginVariable(collection, variableId);
            OverrideVariableOnCollectionLevel(environmentId, collection, variableToOverride, newVariableValue);
        }

        /// <summary>
        /// An existing override is matched by both variable id and origin id. A non-null value
        /// either adds a new override scoped to this collection or, if one exists, only updates
        /// that override's Value and discards the freshly built object. A null value removes any
        /// existing override. Nothing is saved here; the change stays on the in-memory collection.
        /// </summary>
        private void OverrideVariableOnCollectionLevel(Guid environmentId, AmCollection collection, IAmVariable variableToOverride, object jsonVariableValue)
        {
            object variableValue = jsonVariableValue;

            // File and folder variables store the result of the import rather than the submitted
            // object; the direct cast throws if any other kind of object arrives for such a
            // variable.
            if (variableToOverride.Type == typeof(ImportedFile) || variableToOverride.Type == typeof(ImportedFolder))
            {
                variableValue = this.FileVariableService.ImportFile(environmentId, (ImportedFileSystemObject) jsonVariableValue);
            }

            var existingOverriddenVariable = collection.OverriddenVariables.FirstOrDefault(ov => ov.Id == variableToOverride.Id && ov.OriginId == variableToOverride.OriginId);
            // The check runs on the value after import, so an import that yields null also removes
            // the override.
            if (variableValue != null)
            {
                var overriddenVariable = AmOverriddenVariable.OverrideVariable(variableToOverride);
                overriddenVariable.Value = variableValue;
                overriddenVariable.SetParent(collection);
                overriddenVariable.Scope = Scope.Collection;
                overriddenVariable.ScopeElementId = collection.Id;

                if (existingOverriddenVariable == null)
                {
                    collection.OverriddenVariables.Add(overriddenVariable);
                }
                else
                {
                    existingOverriddenVariable.Value = variableValue;
                }
            }
            else
            {
                if (existingOverriddenVariable != null)
                {
                    collection.OverriddenVariables.Remove(existingOverriddenVariable);
                }
            }
        }

        #endregion

        /// <summary>
        /// Takes the environment from the collection itself and does not call Save, so the new
        /// NetBIOS name stays on the in-memory collection until the caller saves it; a null name
        /// removes the override.
        /// </summary>
        public void OverrideComputerNetbiosNameVariable(AmCollection collection, string computerName)
        {
            var environmentId = collection.EnvironmentInfo.Id;
            var templateComputerNetbiosNameVariableId = WellKnown.Plugins.Imaging.TemplateComputerNetbiosNameVariable.Id;
            OverrideImagingPluginVariableOnCollectionLevel(environmentId, collection, templateComputerNetbiosNameVariableId, computerName);
        }
    }
}
