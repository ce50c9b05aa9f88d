/*
 * Reads wizard field values for image creation and maps them into view models covering virtual
 * machine details, collection OU path, Active Directory settings, local admin account, image
 * capture, Windows Updates and target platform connection. Each area has a pair of methods: the
 * GetDefault variant reads an environment's plugin global variables through GetVariableFromPlugin,
 * and the collection variant reads a collection's overridden variables through
 * GetVariableFromCollection. Default lookups throw on a missing variable unless called with
 * throwException false, while collection lookups return null, so collection models leave unset
 * fields null. The class holds no instance state; every lookup calls AmPlugin.GetPlugin or
 * AmCollection.GetCollection.
 */
#region Usings /*===============================================*/
#region MicrosoftUsings


#endregion MicrosoftUsings

#region SystemUsings
using System;
using System.Linq;
using System.Threading.Tasks;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Types;
using AutomationMachine.Hypervisor.Entities;
using AM.Data.WellKnown;
using AM.Web.Imaging;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Imaging.Extensions;
using AM.Web.Models.Utilities;
using ConnectionInfo = AutomationMachine.Hypervisor.Entities.ConnectionInfo;
using VirtualMachineDetails = AM.Web.Models.Imaging.VirtualMachineDetailsModel;

#region ThisAssemblyUsings


#endregion ThisAssemblyUsings
#endregion SystemUsings

#endregion Usings /*============================================*/

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Utilities for the wizard, to work with the wizard's fields.
    /// </summary>
    public class WizardUtilitiesService : IWizardUtilitiesService
    {
        /// <summary>
        /// Filled with the variable id and thrown by GetVariableFromPlugin when a required global
        /// variable is absent.
        /// </summary>
        private const string MissingVariableMessage = "Variable under id '{0}'' not found.";
        /// <summary>
        /// Filled with the environment id and thrown as InvalidOperationException by
        /// GetConnectionInfoFromPlugin, which GetTargetPlatformDetailsFromPlugin catches.
        /// </summary>
        private const string HypervisorPluginNotFoundMessage = "Hypervisor plugin is not configured for environment '{0}'.";

        /// <summary>
        /// Builds defaults from the Hypervisor plugin's global variables. Lookups using the default
        /// throwException (name, CPU, memory, host, storage, network, template) must exist or a
        /// NullReferenceException is thrown; those passed false may be absent and get a fallback or
        /// null. CPU and memory text goes through int.Parse, so a stored value of 4 becomes "4" and
        /// then 4, while non-integer text makes the whole call throw.
        /// </summary>
        public VirtualMachineDetails GetDefaultVirtualMachineDetails(Guid environmentId)
        {
            var hypervisorPlugin = WellKnown.Plugins.Hypervisor;
            var efiVariableResult = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id, hypervisorPlugin.EfiSecureBootVariable.Id, false)?.Value;
            // An absent EFI variable counts as enabled; a present value is unboxed as bool, so it
            // must be stored as a boxed bool rather than text.
            var efiSecureBootEnabled = efiVariableResult == null || (bool)efiVariableResult;
            var guestOsFirmwareVariable = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id, hypervisorPlugin.GuestOperatingSystemFirmwareVariable.Id, false)
                ?.Value.ToString();
            // Missing or empty firmware falls back to the enum name upper-cased, so Bios becomes
            // "BIOS".
            if (string.IsNullOrEmpty(guestOsFirmwareVariable))
            {
                guestOsFirmwareVariable = GuestOsFirmwareType.Bios.ToString().ToUpper();
            }
            // Each property makes its own plugin lookup; the guest operating system falls back to
            // the literal when its variable is absent.
            var viewModel = new VirtualMachineDetailsModel
            {
                VmName = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.VmNameVariable.Id)?.Value.ToString(),
                Cpu = int.Parse(GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.VmCpuConfigurationVariable.Id)?.Value.ToString()),
                Memory = int.Parse(GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.VmMemoryConfigurationVariable.Id)?.Value.ToString()),
                Host = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.HostNameVariable.Id)?.Value.ToString(),
                Storage = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.StorageNameVariable.Id)?.Value.ToString(),
                Network = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.NetworkNameVariable.Id)?.Value.ToString(),
                CreateFromOption = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.CreateVmFromOptionVariable.Id, false)?.Value.ToString(),
                VirtualDisk = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.VirtualDiskNameVariable.Id, false)?.Value.ToString(),
                GuestOperatingSystem = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.GuestOperatingSystemNameVariable.Id, false)?.Value.ToString() ?? "windows9Server64Guest",
                GuestOsFirmware = guestOsFirmwareVariable,
                EfiSecureBootEnabled = efiSecureBootEnabled,
                Template = GetVariableFromPlugin(environmentId, hypervisorPlugin.Id,
                    hypervisorPlugin.TemplateNameVariable.Id)?.Value.ToString(),
            };
            return viewModel;
        }

        /// <summary>
        /// Collection-level counterpart of GetDefaultVirtualMachineDetails: a null field means the
        /// collection does not override that variable, or CollectionId is Guid.Empty. Nothing here
        /// throws for a missing variable, and no defaults are substituted.
        /// </summary>
        public VirtualMachineDetails GetVirtualMachineDetails(CollectionIdentifier collectionIdentifier)
        {
            var hypervisorPlugin = WellKnown.Plugins.Hypervisor;
            // CPU and memory are read as text first so emptiness can be checked before int.Parse;
            // for example "8" gives 8 and an absent override gives null.
            string cpu = GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.VmCpuConfigurationVariable.Id)
                ?.Value.ToString();
            string memory = GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.VmMemoryConfigurationVariable.Id)
                ?.Value.ToString();
            VirtualMachineDetails viewModel = new VirtualMachineDetailsModel
            {
                VmName = GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.VmNameVariable.Id)?.Value.ToString(),
                Cpu = !string.IsNullOrEmpty(cpu) ? int.Parse(cpu) : (int?) null,
                Memory = !string.IsNullOrEmpty(memory) ? int.Parse(memory) : (int?) null,
                Host = GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.HostNameVariable.Id)?.Value.ToString(),
                Storage = GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.StorageNameVariable.Id)?.Value.ToString(),
                Network = GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.NetworkNameVariable.Id)?.Value.ToString(),
                CreateFromOption =
                    GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.CreateVmFromOptionVariable.Id)
                        ?.Value.ToString(),
                VirtualDisk =
                    GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.VirtualDiskNameVariable.Id)?.Value.ToString(),
                GuestOperatingSystem =
                    GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.GuestOperatingSystemNameVariable.Id)
                        ?.Value.ToString(),
                GuestOsFirmware =
                    GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.GuestOperatingSystemFirmwareVariable.Id)?.Value.ToString(),
                EfiSecureBootEnabled =
                    (bool?) GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.EfiSecureBootVariable.Id)
                        ?.Value,
                Template = GetVariableFromCollection(collectionIdentifier, hypervisorPlugin.TemplateNameVariable.Id)
                    ?.Value.ToString()
            };

            return viewModel;
        }

        /// <summary>
        /// The OU path variable is required: a missing one throws from GetVariableFromPlugin.
        /// </summary>
        public string GetDefaultCollectionOuPath(Guid environmentId)
        {
            var siteConfigPluginId = WellKnown.Plugins.SystemConfiguration.Id;
            var globalVar = GetVariableFromPlugin(environmentId, siteConfigPluginId,
                WellKnown.Plugins.SystemConfiguration.CollectionOuPathVariable.Id);
            return globalVar.Value.ToString();
        }

        /// <summary>
        /// Returns null when the collection has no override or CollectionId is Guid.Empty, so
        /// callers must handle null.
        /// </summary>
        public string GetCollectionOuPath(CollectionIdentifier collectionIdentifier)
        {
            var ouPathVariable = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.SystemConfiguration.CollectionOuPathVariable.Id);
            if (ouPathVariable == null)
            {
                return null;
            }

            return ouPathVariable.Value.ToString();
        }

        /// <summary>
        /// Binds to the domain root named by the hypervisor plugin's AD settings and walks the
        /// slash-separated path from the top down. For "A/B" it finds OU=A under the root, then
        /// OU=B under A. Any exception, including a failing Find, a bind failure or a null
        /// configuration, is swallowed and leaves the OuPathVerification flags at their defaults.
        /// </summary>
        public OuPathVerification VerifyCollectionOuPath(string collectionOuPath, Guid environmentId)
        {
            var adHandler = new ImageCreationPluginVariablesHandler();
            var adConfig = adHandler.GetAdConfigurationFromHypervisorPlugin(environmentId);

            // The root entry is addressed by DomainFqdn alone, so the first path segment must be a
            // direct child of the domain root.
            string ldapPath = "LDAP://" + adConfig.DomainFqdn;
            var verification = new OuPathVerification();
            try
            {
                var ou = new System.DirectoryServices.DirectoryEntry(ldapPath, adConfig.ServiceAccount,
                    adConfig.ServiceAccountPassword, System.DirectoryServices.AuthenticationTypes.Secure);
                foreach (var subOu in collectionOuPath.Split('/'))
                {
                    // Each step replaces ou with its child, so after the loop ou is the deepest
                    // segment.
                    ou = ou.Children.Find($"OU={subOu}");
                }
                // Reached only if every segment was found, since a failed Find leaves the loop by
                // exception.
                verification.PathExists = true;
                // allowedAttributesEffective is a constructed attribute that must be explicitly
                // requested. It lists the attributes the bound account may write, so any value at
                // all is taken as write permission.
                ou.RefreshCache(new[] {"allowedAttributesEffective"});
                verification.WritingPermitted = ou.Properties["allowedAttributesEffective"].Value != null;
            }
            catch
            {
            }

            return verification;
        }

        /// <summary>
        /// Every value is required and throws when missing. The service account variable is fetched
        /// twice, once for the user name and once for the password. The value is cast with as, so a
        /// value that is not Credentials gives null.
        /// </summary>
        public AdConfigurationModel GetDefaultAdConfiguration(Guid environmentId)
        {
            AdConfigurationModel viewModel = new AdConfigurationModel();
            var adPlugin = WellKnown.Plugins.ActiveDirectory;
            viewModel.ServiceAccount =
                (GetVariableFromPlugin(environmentId, adPlugin.Id, adPlugin.ServiceAccountVariable.Id)?.Value as
                    Credentials)?.UserName;
            viewModel.ServiceAccountPassword = (GetVariableFromPlugin(environmentId, adPlugin.Id, adPlugin.ServiceAccountVariable.Id)?.Value as
                Credentials)?.Password;
            viewModel.RootOu = GetVariableFromPlugin(environmentId, adPlugin.Id, adPlugin.RootOuVariable.Id)
                ?.Value.ToString();
            viewModel.DomainFqdn = GetVariableFromPlugin(environmentId, adPlugin.Id, adPlugin.DomainFqdnVariable.Id)
                ?.Value.ToString();
            return viewModel;
        }

        /// <summary>
        /// Collection counterpart: each field is null when the collection does not override it; the
        /// credentials override is likewise read twice.
        /// </summary>
        public AdConfigurationModel GetAdConfiguration(CollectionIdentifier collectionIdentifier)
        {
            AdConfigurationModel viewModel = new AdConfigurationModel();
            viewModel.ServiceAccount =
                (GetVariableFromCollection(collectionIdentifier, WellKnown.Plugins.ActiveDirectory.ServiceAccountVariable.Id)?.Value as
                    Credentials)?.UserName;
            viewModel.ServiceAccountPassword = (GetVariableFromCollection(collectionIdentifier, WellKnown.Plugins.ActiveDirectory.ServiceAccountVariable.Id)?.Value as
                Credentials)?.Password;
            viewModel.RootOu =
                GetVariableFromCollection(collectionIdentifier, WellKnown.Plugins.ActiveDirectory.RootOuVariable.Id)?.Value.ToString();
            viewModel.DomainFqdn =
                GetVariableFromCollection(collectionIdentifier, WellKnown.Plugins.ActiveDirectory.DomainFqdnVariable.Id)?.Value.ToString();

            return viewModel;
        }

        /// <summary>
        /// The credentials variable is required. Only the user name is copied, and Password is left
        /// unset.
        /// </summary>
        public LocalAdminAccountDto GetDefaultLocalAdminAccount(Guid environmentId)
        {
            var hypervisorPlugin = WellKnown.Plugins.Hypervisor;
            var localAdminCredentialsVariable = GetVariableFromPlugin(environmentId,
                hypervisorPlugin.Id, hypervisorPlugin.LocalAdminCredentialsVariable.Id);
            var localAdminDto = new LocalAdminAccountDto
            {
                UserName = (localAdminCredentialsVariable.Value as Credentials)?.UserName,
            };
            return localAdminDto;
        }

        /// <summary>
        /// The stored password is never returned. Password is set to an empty string when a stored
        /// password exists and to null otherwise, and IsPasswordSet is true only for a non-empty
        /// password. For example, a stored "" gives Password "" but IsPasswordSet false.
        /// </summary>
        public LocalAdminAccountDto GetLocalAdminAccount(CollectionIdentifier collectionIdentifier)
        {
            var localAdminCredentialsVariable = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Hypervisor.LocalAdminCredentialsVariable.Id);
            var localAdminDto = new LocalAdminAccountDto
            {
                UserName = (localAdminCredentialsVariable?.Value as Credentials)?.UserName,
                Password = (localAdminCredentialsVariable?.Value as Credentials)?.Password != null ? string.Empty : null,
                IsPasswordSet = !string.IsNullOrEmpty((localAdminCredentialsVariable?.Value as Credentials)?.Password)
            };
            return localAdminDto;
        }

        /// <summary>
        /// Reads imaging defaults. The seal command and its arguments are required; wait, shutdown,
        /// snapshot and finalization may be absent and get fallbacks.
        /// </summary>
        public ImageCaptureDetails GetDefaultImageCaptureDetails(Guid environmentId)
        {
            var imagingPlugin = WellKnown.Plugins.Imaging;
            var viewModel = new ImageCaptureDetails();
            viewModel.SealCommand = GetVariableFromPlugin(environmentId, imagingPlugin.Id,
                imagingPlugin.SealCommandVariable.Id)?.Value.ToString();
            viewModel.SealCommandArguments = GetVariableFromPlugin(environmentId, imagingPlugin.Id,
                imagingPlugin.SealCommandParametersVariable.Id)?.Value.ToString();

            var shouldWait = (bool?) GetVariableFromPlugin(environmentId, imagingPlugin.Id,
                imagingPlugin.WaitForSealCommandVariable.Id)?.Value;
            // An absent wait variable means wait; otherwise the stored boxed bool is used.
            viewModel.WaitForSealCmd = shouldWait == null || (bool) shouldWait;
            // The shutdown variable is looked up twice: absent means true, otherwise the second
            // lookup supplies the stored value.
            viewModel.ShouldShutdown = (bool?) GetVariableFromPlugin(environmentId, imagingPlugin.Id,
                imagingPlugin.ShutdownMachineVariable.Id, false)?.Value == null
                ? true
                : (bool?) GetVariableFromPlugin(environmentId, imagingPlugin.Id,
                    imagingPlugin.ShutdownMachineVariable.Id, false)?.Value;
            // An absent snapshot variable means no snapshot.
            viewModel.ShouldCreateSnapshot = (bool?) GetVariableFromPlugin(environmentId, imagingPlugin.Id,
                imagingPlugin.CreateSnapshotAfterSealCommandVariable.Id, false)?.Value ?? false;
            // Passes null to the converter when the variable or its value is absent.
            viewModel.ImageFinalizationAction =
                ImageCaptureModelConversions.ConvertImageFinalizationActionToEnum(GetVariableFromPlugin(environmentId,
                    imagingPlugin.Id, imagingPlugin.ImageFinalizationAction.Id, false)?.Value?.ToString());
            return viewModel;
        }

        /// <summary>
        /// Collection counterpart; fields without an override stay null. Wait is read as text and
        /// run through bool.Parse, so a boxed true becomes "True" and parses back. Shutdown and
        /// snapshot are unboxed directly and must be stored as bools.
        /// </summary>
        public ImageCaptureDetails GetImageCaptureDetails(CollectionIdentifier collectionIdentifier)
        {
            var shouldWait = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Imaging.WaitForSealCommandVariable.Id)?.Value.ToString();
            string imageFinalizationStr = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Imaging.ImageFinalizationAction.Id)?.Value?.ToString();
            var viewModel = new ImageCaptureDetails();
            viewModel.SealCommand = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Imaging.SealCommandVariable.Id)?.Value.ToString();
            viewModel.SealCommandArguments = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Imaging.SealCommandParametersVariable.Id)?.Value.ToString();
            viewModel.WaitForSealCmd = !string.IsNullOrEmpty(shouldWait) ? bool.Parse(shouldWait) : (bool?) null;
            viewModel.ShouldShutdown = (bool?) GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Imaging.ShutdownMachineVariable.Id)?.Value;
            viewModel.ShouldCreateSnapshot = (bool?) GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Imaging.CreateSnapshotAfterSealCommandVariable.Id)?.Value;
            // The converter runs only when an override exists; otherwise the action stays null.
            viewModel.ImageFinalizationAction =
                imageFinalizationStr != null
                    ? ImageCaptureModelConversions.ConvertImageFinalizationActionToEnum(imageFinalizationStr)
                    : (ImageFinalizationActionType?) null;
            return viewModel;
        }

        /// <summary>
        /// All five Deployment plugin variables are required. Each value goes through ToString and
        /// then bool.Parse, so a stored boxed false becomes "False" and then false, while
        /// non-boolean text makes the whole call throw.
        /// </summary>
        public WindowsUpdatesConfigurationModel GetDefaultWindowsUpdatesConfiguration(Guid environmentId)
        {
            var viewModel = new WindowsUpdatesConfigurationModel
            {
                AutoinstallWindowsUpdates =
                    bool.Parse(GetVariableFromPlugin(environmentId, WellKnown.Plugins.Deployment.Id,
                        WellKnown.Plugins.Deployment.AutoinstallWuVariable.Id)?.Value.ToString()),
                ManageWindowsUpdatesService = bool.Parse(GetVariableFromPlugin(environmentId,
                    WellKnown.Plugins.Deployment.Id,
                    WellKnown.Plugins.Deployment.ManageWuServiceVariable.Id)?.Value.ToString()),
                IncludeRecommendedUpdates =
                    bool.Parse(GetVariableFromPlugin(environmentId, WellKnown.Plugins.Deployment.Id,
                        WellKnown.Plugins.Deployment.IncludeRecommendedUpdatesVariable.Id)?.Value.ToString()),
                IncludeOtherUpdates = bool.Parse(GetVariableFromPlugin(environmentId, WellKnown.Plugins.Deployment.Id,
                    WellKnown.Plugins.Deployment.IncludeOtherUpdatesVariable.Id)?.Value.ToString()),
                EnableMicrosoftUpdate = bool.Parse(GetVariableFromPlugin(environmentId, WellKnown.Plugins.Deployment.Id,
                    WellKnown.Plugins.Deployment.EnableMicrosoftUpdateVariable.Id)?.Value.ToString())
            };
            return viewModel;
        }

        /// <summary>
        /// Each flag is null when the collection does not override it or the text is empty, and is
        /// parsed with bool.Parse otherwise.
        /// </summary>
        public WindowsUpdatesConfigurationModel GetWindowsUpdatesConfiguration(CollectionIdentifier collectionIdentifier)
        {
            var autoinstallWu = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Deployment.AutoinstallWuVariable.Id)?.Value.ToString();
            var manageWuService = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Deployment.ManageWuServiceVariable.Id)?.Value.ToString();
            var includeRecommendedUpdates = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Deployment.IncludeRecommendedUpdatesVariable.Id)?.Value.ToString();
            var includeOtherUpdates = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Deployment.IncludeOtherUpdatesVariable.Id)?.Value.ToString();
            var enableMicrosoftUpdate = GetVariableFromCollection(collectionIdentifier,
                WellKnown.Plugins.Deployment.EnableMicrosoftUpdateVariable.Id)?.Value.ToString();
            var viewModel = new WindowsUpdatesConfigurationModel
            {
                AutoinstallWindowsUpdates =
                    !string.IsNullOrEmpty(autoinstallWu) ? bool.Parse(autoinstallWu) : (bool?) null,
                ManageWindowsUpdatesService = !string.IsNullOrEmpty(manageWuService)
                    ? bool.Parse(manageWuService)
                    : (bool?) null,
                IncludeRecommendedUpdates = !string.IsNullOrEmpty(includeRecommendedUpdates)
                    ? bool.Parse(includeRecommendedUpdates)
                    : (bool?) null,
                IncludeOtherUpdates = !string.IsNullOrEmpty(includeOtherUpdates)
                    ? bool.Parse(includeOtherUpdates)
                    : (bool?) null,
                EnableMicrosoftUpdate = !string.IsNullOrEmpty(enableMicrosoftUpdate)
                    ? bool.Parse(enableMicrosoftUpdate)
                    : (bool?) null
            };
            return viewModel;
        }

        /// <summary>
        /// Runs the synchronous plugin lookup on the thread pool. Only EnvironmentId is used, so
        /// collection overrides do not affect the result.
        /// </summary>
        public async Task<TargetPlatformModel> GetTargetPlatformDetails(CollectionIdentifier imageCreationModel)
        {
            return await Task.Run(() => GetTargetPlatformDetailsFromPlugin(imageCreationModel.EnvironmentId));
        }

        /// <summary>
        /// Maps Server to Url, User to Username and Password to Password.
        /// </summary>
        private static TargetPlatformModel ConvertToTargetPlatformDetails(ConnectionInfo connectionInfo)
        {
            return new TargetPlatformModel
            {
                Url = connectionInfo.Server,
                Password = connectionInfo.Password,
                Username = connectionInfo.User
            };
        }

        /// <summary>
        /// An InvalidOperationException, raised when the credentials value is not Credentials,
        /// yields an empty model with null fields. Other exceptions propagate to the caller.
        /// </summary>
        private TargetPlatformModel GetTargetPlatformDetailsFromPlugin(Guid environmentId)
        {
            try
            {
                var connectionInfo = GetConnectionInfoFromPlugin(environmentId);
                return ConvertToTargetPlatformDetails(connectionInfo);
            }
            catch (InvalidOperationException)
            {
                return new TargetPlatformModel();
            }
        }

        /// <summary>
        /// Matches the plugin's global variables by id with FirstOrDefault. A miss throws
        /// NullReferenceException carrying the variable id, or returns null when throwException is
        /// false. The GetPlugin call itself is not guarded.
        /// </summary>
        private IAmVariable GetVariableFromPlugin(Guid environmentId, Guid pluginId, Guid variableId,
            bool throwException = true)
        {
            var plugin = AmPlugin.GetPlugin(pluginId, environmentId);
            var globalVar = plugin.GlobalVariables.FirstOrDefault(v => v.Id == variableId);
            if (globalVar == null && throwException)
            {
                throw new NullReferenceException(string.Format(MissingVariableMessage, variableId));
            }

            return globalVar;
        }

        /// <summary>
        /// Treats a CollectionId of Guid.Empty as no collection and returns null without a lookup.
        /// Otherwise it returns the matching overridden variable, or null when the collection does
        /// not override it.
        /// </summary>
        private IAmVariable GetVariableFromCollection(CollectionIdentifier collectionIdentifier, Guid variableId)
        {
            IAmVariable variable = null;
            if (collectionIdentifier.CollectionId != Guid.Empty)
            {
                var collection = AmCollection.GetCollection(collectionIdentifier.CollectionId,
                    collectionIdentifier.EnvironmentId);
                variable = collection.OverriddenVariables.FirstOrDefault(v => v.Id == variableId);
            }

            return variable;
        }

        /// <summary>
        /// Reads the server URL and credentials from the Hypervisor plugin's global variables.
        /// Throws InvalidOperationException naming the environment when the credentials value is
        /// not a Credentials instance.
        /// </summary>
        private ConnectionInfo GetConnectionInfoFromPlugin(Guid environmentId)
        {
            AmPlugin hypervisorPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);
            string url = hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ServerUrlVariable.Id)
                .Value.ToString();

            var credentialsVar = hypervisorPlugin.GlobalVariables
                .GetItem(WellKnown.Plugins.Hypervisor.CredentialsVariable.Id)
                .Value as Credentials;
            if (credentialsVar == null)
            {
                throw new InvalidOperationException(string.Format(HypervisorPluginNotFoundMessage,
                    environmentId));
            }

            string user = credentialsVar.UserName;
            string pass = credentialsVar.Password;
            // Arguments are positional: URL, then user name, then password.
            return new ConnectionInfo(url, user, pass);
        }
    }
}
