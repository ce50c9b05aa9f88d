/*
 * Reads imaging-related settings from plugin variables and packs them into connection, credential,
 * virtual machine, Active Directory, image capture and Windows Update models. Values come from one
 * of two sources. The first is the variables a collection sees for a plugin, through its
 * VariableHandler. The second is a plugin's global variables for an environment, loaded with
 * AmPlugin.GetPlugin. Every per-collection lookup goes through GetPluginVariableForCollection,
 * which throws ObjectNotFoundException for an absent id unless the caller passes false, in which
 * case null comes back and must be checked. Apart from the static plugin ids no state is held, so
 * the methods can be called in any order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using AM.Data.WellKnown;
using AM.Data.WellKnown.Interfaces;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Imaging.Extensions;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Variables;
using AutomationMachine.Data.Exceptions;
using AutomationMachine.Data.Types;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Imaging
{
    public class ImageCreationPluginVariablesHandler
    {
        /// <summary>
        /// Format text shared by the core lookup and GetServiceAccount; {0} receives the variable
        /// id, not the plugin id, so the message alone does not say which plugin was searched.
        /// </summary>
        private const string MissingVariableMessage = "Variable under id '{0}'' not found.";
        private const string ExceptionCollectionNotFound = "Collection with ID \"{0}\" not found.";

        /// <summary>
        /// Plugin ids are read once from WellKnown, so each thin wrapper below only fixes which
        /// plugin the shared lookup searches.
        /// </summary>
        private static readonly Guid HypervisorPluginId = WellKnown.Plugins.Hypervisor.Id;
        private static readonly Guid AdPluginId = WellKnown.Plugins.ActiveDirectory.Id;
        private static readonly Guid SccmPluginId = WellKnown.Plugins.SccmConnector.Id;
        private static readonly Guid ImagingPluginId = WellKnown.Plugins.Imaging.Id;
        private static readonly Guid DeploymentPluginId = WellKnown.Plugins.Deployment.Id;
        private static readonly Guid SysconfigPluginId = WellKnown.Plugins.SystemConfiguration.Id;

        /// <summary>
        /// Passing throwException as false turns a missing variable into a null return instead of
        /// an ObjectNotFoundException; GetVirtualMachineDetails relies on this for its optional
        /// settings.
        /// </summary>
        public IAmVariable GetHypervisorVariable(AmCollection collection, Guid hypervisorVariableId,
            bool throwException = true)
        {
            return GetPluginVariableForCollection(collection, HypervisorPluginId, hypervisorVariableId, throwException);
        }

        public IAmVariable GetAdPluginVariable(AmCollection collection, Guid adVariableId)
        {
            return GetPluginVariableForCollection(collection, AdPluginId, adVariableId);
        }

        public IAmVariable GetSccmPluginVariable(AmCollection collection, Guid variableId)
        {
            return GetPluginVariableForCollection(collection, SccmPluginId, variableId);
        }

        public IAmVariable GetImagingPluginVariable(AmCollection collection, Guid imagingVariableId, bool throwException = true)
        {
            return GetPluginVariableForCollection(collection, ImagingPluginId, imagingVariableId, throwException);
        }

        public IAmVariable GetDeploymentPluginVariable(AmCollection collection, Guid deploymentVariableId)
        {
            return GetPluginVariableForCollection(collection, DeploymentPluginId, deploymentVariableId);
        }

        /// <summary>
        /// Throws if the collection OU path variable is absent. If present, a null value gives an
        /// empty string. A non-string value also gives null, because of the as cast. For example, a
        /// value of "OU=Images" is returned as is.
        /// </summary>
        public string GetAdOrganizationalUnitVariableOverride(AmCollection collection)
        {
            var variable = GetPluginVariableForCollection(collection, WellKnown.Plugins.SystemConfiguration.Id,
                WellKnown.Plugins.SystemConfiguration.CollectionOuPathVariable.Id);
            return variable?.Value != null ? (variable.Value as string) : string.Empty;
        }

        public IAmVariable GetSystemConfigurationPluginVariable(AmCollection collection, Guid systemConfigurationVariableId)
        {
            return GetPluginVariableForCollection(collection, SysconfigPluginId, systemConfigurationVariableId);
        }

        /// <summary>
        /// Searches the plugin's global variables for the environment, so collection-level
        /// overrides are not seen here. A missing id passes null to CastVariableValue, and what
        /// that yields for T is decided there.
        /// </summary>
        public T GetPluginVariableValue<T>(Guid environmentId, Guid pluginId, Guid variableId)
        {
            var plugin = AmPlugin.GetPlugin(pluginId, environmentId);
            var variable = plugin.GlobalVariables.FirstOrDefault(v => v.Id == variableId);
            return AmVariableHandler.CastVariableValue<T>(variable?.Value);
        }

        /// <summary>
        /// Both lookups throw if their variables are absent. The server value is converted with
        /// ToString directly, so it must be non-null. User and Password are filled only when the
        /// credentials value really is a Credentials object; otherwise they keep the new object's
        /// defaults.
        /// </summary>
        public ConnectionInfo GetConnectionInfo(AmCollection collection)
        {
            var plugin = WellKnown.Plugins.Hypervisor;
            var connectionInfo = new ConnectionInfo();
            var server = GetHypervisorVariable(collection, plugin.ServerUrlVariable.Id);
            connectionInfo.Server = server.Value.ToString();

            var credentials = GetHypervisorVariable(collection, plugin.CredentialsVariable.Id);
            if (credentials.Value is Credentials hypervisorCredentials)
            {
                connectionInfo.User = hypervisorCredentials.UserName;
                connectionInfo.Password = hypervisorCredentials.Password;
            }

            return connectionInfo;
        }

        /// <summary>
        /// A collection whose event map is the golden image map takes its account from the
        /// hypervisor plugin's AD credentials variable; any other collection uses the AD plugin's
        /// service account. The variableId computed just above is used only in the error message.
        /// </summary>
        public Credentials GetServiceAccount(AmCollection collection)
        {
            var plugin = WellKnown.Plugins.ActiveDirectory;
            var hypervisorPlugin = WellKnown.Plugins.Hypervisor;

            bool isGoldenImageCollection = collection.EventMapId == WellKnown.EventMaps.GoldenImageEventMap.Id;
            var variableId = isGoldenImageCollection 
                                ? hypervisorPlugin.AdCredentialsConfigVariable.Id 
                                : plugin.ServiceAccountVariable.Id;

            var serviceAccount = isGoldenImageCollection
                               ? GetHypervisorVariable(collection, hypervisorPlugin.AdCredentialsConfigVariable.Id) 
                               : GetAdPluginVariable(collection, plugin.ServiceAccountVariable.Id);

            // Also throws when the variable exists but its value is null or not a Credentials
            // object, so callers always receive a non-null result or an exception.
            if (!(serviceAccount.Value is Credentials value))
            {
                throw new ObjectNotFoundException(string.Format(MissingVariableMessage, variableId));
            }

            return value;
        }

        /// <summary>
        /// Storage, host, template, CPU, memory, network and VM name are required, and each lookup
        /// throws if its variable is absent. Create-from option, virtual disk, guest OS, firmware
        /// and EFI secure boot are looked up with throwException false. When one of those is
        /// missing, its property is left at the model's default.
        /// </summary>
        public VirtualMachineDetailsModel GetVirtualMachineDetails(AmCollection collection)
        {
            var plugin = WellKnown.Plugins.Hypervisor;
            var virtualMachineDetails = new VirtualMachineDetailsModel();
            var storage = GetHypervisorVariable(collection, plugin.StorageNameVariable.Id);
            virtualMachineDetails.Storage = storage.Value?.ToString();

            var host = GetHypervisorVariable(collection, plugin.HostNameVariable.Id);
            virtualMachineDetails.Host = host.Value?.ToString();

            var createFromOptionVariable = GetHypervisorVariable(collection, plugin.CreateVmFromOptionVariable.Id, false);
            if (createFromOptionVariable != null)
            {
                virtualMachineDetails.CreateFromOption = createFromOptionVariable.Value?.ToString();
            }

            var virtualDiskName = GetHypervisorVariable(collection, plugin.VirtualDiskNameVariable.Id, false);
            if (virtualDiskName != null)
            {
                virtualMachineDetails.VirtualDisk = virtualDiskName.Value?.ToString();
            }

            var guestOperatingSystemVariable = GetHypervisorVariable(collection, plugin.GuestOperatingSystemNameVariable.Id, false);
            if (guestOperatingSystemVariable != null)
            {
                virtualMachineDetails.GuestOperatingSystem = guestOperatingSystemVariable.Value?.ToString();
            }
            
            var guestOperatingSystemFirmwareVariable = GetHypervisorVariable(collection, plugin.GuestOperatingSystemFirmwareVariable.Id, false);
            if (guestOperatingSystemFirmwareVariable != null)
            {
                virtualMachineDetails.GuestOsFirmware = guestOperatingSystemFirmwareVariable.Value?.ToString();
            }

            var efiSecureBootVariable = GetHypervisorVariable(collection, plugin.EfiSecureBootVariable.Id, false);
            if (efiSecureBootVariable != null)
            {
                // The unboxing cast needs the stored value to be a boxed bool or null; any other
                // type throws InvalidCastException.
                virtualMachineDetails.EfiSecureBootEnabled = (bool?)efiSecureBootVariable.Value;
            }

            var templateNameVariable = GetHypervisorVariable(collection, plugin.TemplateNameVariable.Id);
            virtualMachineDetails.Template = templateNameVariable.Value?.ToString();

            var cpuVariable = GetHypervisorVariable(collection, plugin.VmCpuConfigurationVariable.Id);
            // The value is parsed from its string form, so a stored "4" gives 4, while a null
            // value keeps Cpu null. Text that is not an integer makes int.Parse throw
            // FormatException. The same rules apply to Memory below.
            virtualMachineDetails.Cpu = cpuVariable.Value == null ? null : int.Parse(cpuVariable.Value.ToString());

            var memoryVariable = GetHypervisorVariable(collection, plugin.VmMemoryConfigurationVariable.Id);
            virtualMachineDetails.Memory = memoryVariable.Value == null ? null : int.Parse(memoryVariable.Value.ToString());

            var networkNameVariable = GetHypervisorVariable(collection, plugin.NetworkNameVariable.Id);
            virtualMachineDetails.Network = networkNameVariable.Value?.ToString();

            var vmNameVariable = GetHypervisorVariable(collection, plugin.VmNameVariable.Id);
            virtualMachineDetails.VmName = vmNameVariable.Value?.ToString();

            return virtualMachineDetails;
        }

        /// <summary>
        /// Unlike GetAdOrganizationalUnitVariableOverride, a null value gives null rather than an
        /// empty string, and non-string values are converted with ToString instead of becoming
        /// null.
        /// </summary>
        public string GetCollectionOuPath(AmCollection collection)
        {
            var plugin = WellKnown.Plugins.SystemConfiguration;
            var collectionOuPath = GetSystemConfigurationPluginVariable(collection, plugin.CollectionOuPathVariable.Id);
            return collectionOuPath.Value?.ToString();
        }

        /// <summary>
        /// Both lookups throw if their variables are absent. When the service account value is not
        /// a Credentials object, ServiceAccount and ServiceAccountPassword are both null. RootOu is
        /// not set here.
        /// </summary>
        public AdConfigurationModel GetAdConfiguration(AmCollection collection)
        {
            var plugin = WellKnown.Plugins.ActiveDirectory;
            var adConfiguration = new AdConfigurationModel();
            var serviceAccount = GetAdPluginVariable(collection, plugin.ServiceAccountVariable.Id);
            adConfiguration.ServiceAccount = (serviceAccount?.Value as Credentials)?.UserName;
            adConfiguration.ServiceAccountPassword = (serviceAccount?.Value as Credentials)?.Password;

            var domainFqdn = GetAdPluginVariable(collection, plugin.DomainFqdnVariable.Id);
            adConfiguration.DomainFqdn = domainFqdn.Value?.ToString();

            return adConfiguration;
        }
        
        /// <summary>
        /// All three variables are required. WaitForSealCmd comes from bool.TryParse on the value's
        /// text, so "True" or "true" gives true, while null, "1" or "yes" fail the parse and give
        /// false.
        /// </summary>
        public ImageCaptureDetails GetImageCaptureDetails(AmCollection collection)
        {
            var plugin = WellKnown.Plugins.Imaging;
            var imageCaptureDetails = new ImageCaptureDetails();
            var sealCommand = GetPluginVariableForCollection(collection, plugin.Id, plugin.SealCommandVariable.Id);
            imageCaptureDetails.SealCommand = sealCommand.Value?.ToString();

            var sealCommandParameters = GetPluginVariableForCollection(collection, plugin.Id, plugin.SealCommandParametersVariable.Id);
            imageCaptureDetails.SealCommandArguments = sealCommandParameters.Value?.ToString();

            var waitForSealCommand = GetPluginVariableForCollection(collection, plugin.Id, plugin.WaitForSealCommandVariable.Id);
            bool.TryParse(waitForSealCommand.Value?.ToString(), out var waitForSealCmd);
            imageCaptureDetails.WaitForSealCmd = waitForSealCmd;
            return imageCaptureDetails;
        }
        
        /// <summary>
        /// Each of the five flags follows the same rule: the variable must exist (the lookup throws
        /// otherwise), and its text is parsed with bool.TryParse. Anything other than a
        /// case-insensitive "true" ends up false.
        /// </summary>
        public WindowsUpdatesConfigurationModel GetWindowsUpdatesConfiguration(AmCollection collection)
        {
            var plugin = WellKnown.Plugins.Deployment;
            var windowsUpdatesConfiguration = new WindowsUpdatesConfigurationModel();
            var autoinstallwu = GetPluginVariableForCollection(collection, plugin.Id, plugin.AutoinstallWuVariable.Id);
            bool.TryParse(autoinstallwu.Value?.ToString(), out var autoinstallwuvalue);
            windowsUpdatesConfiguration.AutoinstallWindowsUpdates = autoinstallwuvalue;

            var managewuservice = GetPluginVariableForCollection(collection, plugin.Id, plugin.ManageWuServiceVariable.Id);
            bool.TryParse(managewuservice.Value?.ToString(), out var managewuservicevalue);
            windowsUpdatesConfiguration.ManageWindowsUpdatesService = managewuservicevalue;

            var includerecommendedupdates = GetPluginVariableForCollection(collection, plugin.Id, plugin.IncludeRecommendedUpdatesVariable.Id);
            bool.TryParse(includerecommendedupdates.Value?.ToString(), out var includerecommendedupdatesvalue);
            windowsUpdatesConfiguration.IncludeRecommendedUpdates = includerecommendedupdatesvalue;

            var includeOtherUpdates = GetPluginVariableForCollection(collection, plugin.Id, plugin.IncludeOtherUpdatesVariable.Id);
            bool.TryParse(includeOtherUpdates.Value?.ToString(), out var includeOtherUpdatesValue);
            windowsUpdatesConfiguration.IncludeOtherUpdates = includeOtherUpdatesValue;

            var enableMsUpdate = GetPluginVariableForCollection(collection, plugin.Id, plugin.EnableMicrosoftUpdateVariable.Id);
            bool.TryParse(enableMsUpdate.Value?.ToString(), out var enableMsUpdateValue);
            windowsUpdatesConfiguration.EnableMicrosoftUpdate = enableMsUpdateValue;

            return windowsUpdatesConfiguration;
        }

        /// <summary>
        /// Reads the hypervisor plugin's global variables for the environment, not a collection's
        /// view of them. A credentials or server value of the wrong type becomes an empty string.
        /// AcceptAllCertificates is false when its variable is absent. When present, it uses
        /// Boolean.Parse, which throws FormatException for text other than "True" or "False".
        /// </summary>
        public static VCenterConfigurationModel GetVCenterConfigurationFromHyperVisorPlugin(Guid environmentId)
        {
            var hypervisorPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);
            var credentials =
                hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.CredentialsVariable.Id).Value as
                    Credentials;
            var server =
                hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ServerUrlVariable.Id).Value as
                    string;
            var acceptAllCerts = hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ServerAcceptAllCertificatesVariable.Id);
            var imageLocation =
                (hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ImageLocation.Id)
                    ?.Value as string);

            var vCenterConfiguration = new VCenterConfigurationModel
            {
                ServiceAccount = credentials != null ? credentials.UserName : String.Empty,
                ServiceAccountPassword = credentials != null ? credentials.Password : String.Empty,
                Server = server ?? String.Empty,
                AcceptAllCertificates = acceptAllCerts != null && Boolean.Parse(acceptAllCerts.Value.ToString()),
                ImageLocation = imageLocation ?? string.Empty
            };
            return vCenterConfiguration;
        }

        /// <summary>
        /// Takes domain and credentials from the hypervisor plugin's global AD settings. RootOu is
        /// always empty here, whereas GetAdConfigurationFromCollection fills it from the
        /// collection's OU path.
        /// </summary>
        public AdConfigurationModel GetAdConfigurationFromHypervisorPlugin(Guid environmentId)
        {
            var hypervisorPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);
            var variable = hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.AdCredentialsConfigVariable.Id);
            var credentials =
                variable.Value as
                    Credentials;
            var domain =
                hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.AdDomainConfigVariable.Id)
                    .Value as string;

            var adConfiguration = new AdConfigurationModel
            {
                ServiceAccount = credentials != null ? credentials.UserName : String.Empty,
                ServiceAccountPassword = credentials != null ? credentials.Password : String.Empty,
                RootOu = string.Empty,
                DomainFqdn = domain ?? String.Empty
            };
            return adConfiguration;
        }

        /// <summary>
        /// Returns null when GetItem yields nothing or the value is not a string; callers get no
        /// empty-string fallback, unlike the ImageLocation field of
        /// GetVCenterConfigurationFromHyperVisorPlugin.
        /// </summary>
        public string GetImageLocationPathFromHypervisorPlugin(Guid environmentId)
        {
            var hypervisorPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);
            var imageLocation =
                (hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ImageLocation.Id)
                    ?.Value as string);

            return imageLocation;

        }

        /// <summary>
        /// Mixes sources. Credentials and domain come from the hypervisor plugin's global variables
        /// in the collection's environment, while RootOu comes from the collection's own system
        /// configuration OU override. That OU lookup throws if the variable is absent.
        /// </summary>
        public AdConfigurationModel GetAdConfigurationFromCollection(AmCollection collection)
        {
            var credentials =
                GetPluginVariableValue<Credentials>(collection.EnvironmentInfo.Id, HypervisorPluginId, WellKnown.Plugins.Hypervisor.AdCredentialsConfigVariable.Id);

            var adRootOu = GetAdOrganizationalUnitVariableOverride(collection);
            
            var domain =
                GetPluginVariableValue<string>(collection.EnvironmentInfo.Id, 
                    HypervisorPluginId, WellKnown.Plugins.Hypervisor.AdDomainConfigVariable.Id);

            var adConfiguration = new AdConfigurationModel
            {
                ServiceAccount = credentials != null ? credentials.UserName : String.Empty,
                ServiceAccountPassword = credentials != null ? credentials.Password : String.Empty,
                RootOu = adRootOu,
                DomainFqdn = domain ?? String.Empty
            };
            return adConfiguration;
        }

        /// <summary>
        /// The lookup throws if the variable is absent. A value that is not a Credentials object
        /// yields null rather than an exception, unlike GetServiceAccount.
        /// </summary>
        public Credentials GetLocalAccountFromCollection(AmCollection collection)
        {
            var localAdmin = GetHypervisorVariable(collection, WellKnown.Plugins.Hypervisor.LocalAdminCredentialsVariable.Id);
            return localAdmin.Value as Credentials;
        }

        /// <summary>
        /// Core lookup for every per-collection read: takes the plugin's variables from the
        /// collection's VariableHandler and returns the first one with a matching id. If ids
        /// repeat, later entries are never seen.
        /// </summary>
        private static IAmVariable GetPluginVariableForCollection(AmCollection collection, Guid pluginId, Guid variableId, bool throwException = true)
        {
            var variable = collection.VariableHandler.GetPluginVariables(pluginId).FirstOrDefault(v => v.Id == variableId);
            if (variable == null && throwException)
            {
                throw new ObjectNotFoundException(string.Format(MissingVariableMessage, variableId));
            }
            return variable;
        }

        /// <summary>
        /// Never throws for a missing variable, because it passes false to the core lookup. A
        /// missing variable or a null value reaches CastVariableValue as null.
        /// </summary>
        public static T GetCollectionVariableValue<T>(AmCollection collection, WellKnownEntity plugin, IWellKnownVariable wellKnownVariable)
        {
            var variable = GetPluginVariableForCollection(collection, plugin.Id, wellKnownVariable.Id, false);

            return AmVariableHandler.CastVariableValue<T>(variable?.Value);
        }

        /// <summary>
        /// True only when both the shutdown flag and the snapshot-after-seal flag cast to true.
        /// When shutdown is false, the &amp;&amp; stops the snapshot flag from being read at all.
        /// </summary>
        public static bool ShouldCreateSnapshot(AmCollection collection)
        {
            var shouldShutdown = GetCollectionVariableValue<bool>(collection, WellKnown.Plugins.Imaging, WellKnown.Plugins.Imaging.ShutdownMachineVariable);

            var shouldCreateSnapshot = shouldShutdown && GetCollectionVariableValue<bool>(collection, WellKnown.Plugins.Imaging, WellKnown.Plugins.Imaging.CreateSnapshotAfterSealCommandVariable);

            return shouldCreateSnapshot;
        }

        /// <summary>
        /// Finalization is read only when the machine is set to shut down; otherwise DoNothing is
        /// returned without touching the finalization variable.
        /// </summary>
        public static ImageFinalizationActionType GetImageFinalizationAction(AmCollection collection)
        {
            var shouldShutdown = GetCollectionVariableValue<bool>(collection, WellKnown.Plugins.Imaging, WellKnown.Plugins.Imaging.ShutdownMachineVariable);

            if (!shouldShutdown)
            {
                return ImageFinalizationActionType.DoNothing;
            }

            var finalizationAction = GetCollectionVariableValue<List>(collection, WellKnown.Plugins.Imaging, WellKnown.Plugins.Imaging.ImageFinalizationAction);

            // Any exception while reading the list's Value or converting it, including when the
            // cast produced no list, is swallowed and mapped to DoNothing, so callers always get
            // an enum value.
            try
            {
                var finalizationActionType = finalizationAction.Value.ConvertImageFinalizationActionToEnum();

                return finalizationActionType;
            }
            catch
            {
                return ImageFinalizationActionType.DoNothing;
            }
        }
    }
}
