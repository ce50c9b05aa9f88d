/*
 * Defines the fixed catalogue that every AM environment shares: seven plugins with their global
 * variables, two event maps, and five action-item templates with their fields, all reached through
 * the static WellKnown class. No id is stored; each Guid is derived by hashing a text key with
 * MD5. A key therefore gives the same id in every process and environment, and renaming a class,
 * plugin, variable, template or field changes its id. Entities key on their runtime type name and
 * own name; variables and fields key on their owner's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AM.Data.WellKnown.Interfaces;
using AutomationMachine.Data.Types;

namespace AM.Data.WellKnown
{
    /// <summary>
    /// An object that every environment of AM has, with an id that is the same everywhere.
    /// </summary>
    public class WellKnownEntity
    {
        /// <summary>
        /// The key is the runtime type name, not the declaring class: GetType() in this base
        /// constructor already returns the derived type. So new WellKnownEventMap("Default") hashes
        /// "WellKnownEventMap.Default" and DeploymentPlugin hashes "DeploymentPlugin.Deployment",
        /// and subclassing a concrete entity changes its id.
        /// </summary>
        protected WellKnownEntity(string name)
        {
            Name = name;
            Id = IdOf(GetType().Name + "." + name);
        }

        public Guid Id { get; }

        public string Name { get; }

        /// <summary>
        /// Prefixes the key with "AutomationMachine.", takes its UTF-8 bytes, and uses the 16-byte
        /// MD5 digest directly as the Guid's bytes, exactly the length Guid(byte[]) requires. The
        /// result depends only on the key, so changing the prefix or encoding would change every
        /// well-known id at once. Internal so that WellKnownVariable, outside this hierarchy,
        /// derives ids the same way.
        /// </summary>
        internal static Guid IdOf(string key)
        {
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("AutomationMachine." + key)));
        }
    }

    /// <summary>
    /// A named, typed setting with a default value, keyed by its owner's name rather than a type
    /// name: the Deployment plugin's EnableDeployment gets the key "Deployment.EnableDeployment".
    /// Two variables with the same owner and name share one id.
    /// </summary>
    public class WellKnownVariable : IWellKnownVariable
    {
        public WellKnownVariable(string owner, string name, string friendlyName, Type type, object defaultValue)
        {
            Id = WellKnownEntity.IdOf(owner + "." + name);
            Name = name;
            FriendlyName = friendlyName;
            Type = type;
            DefaultValue = defaultValue;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string FriendlyName { get; }

        public Type Type { get; }

        /// <summary>
        /// Null when the plugin passes no default, as for ServiceAccount, SccmServerCredentials,
        /// ImageFinalizationAction and ImageBuildRegularity, and for every WellKnownField.
        /// </summary>
        public object DefaultValue { get; }
    }

    /// <summary>
    /// A plugin of AM: a group of settings (its global variables) that packages and collections may override.
    /// </summary>
    public abstract class WellKnownPlugin : WellKnownEntity
    {
        /// <summary>
        /// Protected, so plugins exist only as subclasses; the name is both the tail of the
        /// plugin's own key and the owner prefix of all its variables.
        /// </summary>
        protected WellKnownPlugin(string name) : base(name)
        {
        }

        /// <summary>
        /// Ties a variable to this plugin by passing its Name as owner, so renaming the plugin
        /// changes the id of every variable it owns as well as its own.
        /// </summary>
        protected WellKnownVariable Variable(string name, string friendlyName, Type type, object defaultValue = null)
        {
            return new WellKnownVariable(Name, name, friendlyName, type, defaultValue);
        }

        /// <summary>
        /// Found by reflection on each access: every public property whose declared type is exactly
        /// WellKnownVariable. That includes ImageLocation and MaxSimultaneousDeployments despite
        /// their names, but would exclude a property typed as a subclass such as WellKnownField.
        /// Reflection promises no property order.
        /// </summary>
        public IEnumerable<WellKnownVariable> Variables =>
            GetType().GetProperties().Where(p => p.PropertyType == typeof(WellKnownVariable))
                     .Select(p => (WellKnownVariable)p.GetValue(this));
    }

    public class DeploymentPlugin : WellKnownPlugin
    {
        public DeploymentPlugin() : base("Deployment")
        {
            // For example, this variable's id comes from the key
            // "Deployment.ExecuteDeploymentActions", prefixed and hashed by IdOf.
            ExecuteDeploymentActionsVariable = Variable("ExecuteDeploymentActions", "Execute deployment actions", typeof(bool), false);
            IsThisDynamicPackageVariable = Variable("IsThisDynamicPackage", "Is this a dynamic package", typeof(bool), false);
            EnableDeploymentVariable = Variable("EnableDeployment", "Enable deployment", typeof(bool), true);
            ForceRebootAfterDeploymentVariable = Variable("ForceRebootAfterDeployment", "Force reboot after deployment", typeof(bool), false);
            EnableMicrosoftUpdateVariable = Variable("EnableMicrosoftUpdate", "Enable Microsoft Update", typeof(bool), false);
            IncludeOtherUpdatesVariable = Variable("IncludeOtherUpdates", "Include other updates", typeof(bool), false);
            AutoinstallWuVariable = Variable("AutoinstallWu", "Install Windows updates automatically", typeof(bool), false);
            IncludeRecommendedUpdatesVariable = Variable("IncludeRecommendedUpdates", "Include recommended updates", typeof(bool), false);
            ManageWuServiceVariable = Variable("ManageWuService", "Manage the Windows Update service", typeof(bool), false);
        }

        public WellKnownVariable ExecuteDeploymentActionsVariable { get; }
        public WellKnownVariable IsThisDynamicPackageVariable { get; }
        public WellKnownVariable EnableDeploymentVariable { get; }
        public WellKnownVariable ForceRebootAfterDeploymentVariable { get; }
        public WellKnownVariable EnableMicrosoftUpdateVariable { get; }
        public WellKnownVariable IncludeOtherUpdatesVariable { get; }
        public WellKnownVariable AutoinstallWuVariable { get; }
        public WellKnownVariable IncludeRecommendedUpdatesVariable { get; }
        public WellKnownVariable ManageWuServiceVariable { get; }
    }

    /// <summary>
    /// Five settings; the collection OU path is the only string, defaulting to empty, and only
    /// EnableSystemConfiguration defaults to true.
    /// </summary>
    public class SystemConfigurationPlugin : WellKnownPlugin
    {
        public SystemConfigurationPlugin() : base("SystemConfiguration")
        {
            ExecuteSystemConfigurationActionsVariable = Variable("ExecuteSystemConfigurationActions", "Execute system configuration actions", typeof(bool), false);
            EnableSystemConfigurationVariable = Variable("EnableSystemConfiguration", "Enable system configuration", typeof(bool), true);
            AutoMoveComputersToOuVariable = Variable("AutoMoveComputersToOu", "Move computers to the collection's OU", typeof(bool), false);
            CollectionOuPathVariable = Variable("CollectionOuPath", "Collection OU path", typeof(string), string.Empty);
            AutoCreateCollectionOuVariable = Variable("AutoCreateCollectionOu", "Create the collection's OU", typeof(bool), false);
        }

        public WellKnownVariable ExecuteSystemConfigurationActionsVariable { get; }
        public WellKnownVariable EnableSystemConfigurationVariable { get; }
        public WellKnownVariable AutoMoveComputersToOuVariable { get; }
        public WellKnownVariable CollectionOuPathVariable { get; }
        public WellKnownVariable AutoCreateCollectionOuVariable { get; }
    }

    public class SecurityPlugin : WellKnownPlugin
    {
        public SecurityPlugin() : base("Security")
        {
            ExecuteSecurityActionsVariable = Variable("ExecuteSecurityActions", "Execute security actions", typeof(bool), false);
            EnableSecurityVariable = Variable("EnableSecurity", "Enable security", typeof(bool), true);
        }

        public WellKnownVariable ExecuteSecurityActionsVariable { get; }
        public WellKnownVariable EnableSecurityVariable { get; }
    }

    /// <summary>
    /// A service account with no default, so its DefaultValue is null, and a domain name and root
    /// OU that default to empty strings.
    /// </summary>
    public class ActiveDirectoryPlugin : WellKnownPlugin
    {
        public ActiveDirectoryPlugin() : base("ActiveDirectory")
        {
            ServiceAccountVariable = Variable("ServiceAccount", "Service account", typeof(Credentials));
            DomainFqdnVariable = Variable("DomainFqdn", "Domain FQDN", typeof(string), string.Empty);
            RootOuVariable = Variable("RootOu", "Root OU", typeof(string), string.Empty);
        }

        public WellKnownVariable ServiceAccountVariable { get; }
        public WellKnownVariable DomainFqdnVariable { get; }
        public WellKnownVariable RootOuVariable { get; }
    }

    /// <summary>
    /// As with the Active Directory service account, the credentials variable has no default and so
    /// holds null.
    /// </summary>
    public class SccmConnectorPlugin : WellKnownPlugin
    {
        public SccmConnectorPlugin() : base("SccmConnector")
        {
            SccmServerCredentialsVariable = Variable("SccmServerCredentials", "SCCM server credentials", typeof(Credentials));
            SccmServerHostVariable = Variable("SccmServerHost", "SCCM server", typeof(string), string.Empty);
        }

        public WellKnownVariable SccmServerCredentialsVariable { get; }
        public WellKnownVariable SccmServerHostVariable { get; }
    }

    /// <summary>
    /// Its credential variables default to Credentials objects built from two empty strings rather
    /// than null. Counts such as CPUs, memory in MB and simultaneous deployments are stored as
    /// strings ("2", "4096", "2").
    /// </summary>
    public class HypervisorPlugin : WellKnownPlugin
    {
        public HypervisorPlugin() : base("Hypervisor")
        {
            ServerUrlVariable = Variable("ServerUrl", "vCenter server", typeof(string), string.Empty);
            CredentialsVariable = Variable("Credentials", "vCenter credentials", typeof(Credentials), new Credentials(string.Empty, string.Empty));
            ServerAcceptAllCertificatesVariable = Variable("ServerAcceptAllCertificates", "Accept all certificates", typeof(bool), false);
            AdCredentialsConfigVariable = Variable("AdCredentialsConfig", "Domain join credentials", typeof(Credentials), new Credentials(string.Empty, string.Empty));
            AdDomainConfigVariable = Variable("AdDomainConfig", "Domain", typeof(string), string.Empty);
            LocalAdminCredentialsVariable = Variable("LocalAdminCredentials", "Local administrator credentials", typeof(Credentials), new Credentials(string.Empty, string.Empty));
            StorageNameVariable = Variable("StorageName", "Datastore", typeof(string), string.Empty);
            HostNameVariable = Variable("HostName", "Host", typeof(string), string.Empty);
            NetworkNameVariable = Variable("NetworkName", "Network", typeof(string), string.Empty);
            VmNameVariable = Variable("VmName", "Virtual machine name", typeof(string), string.Empty);
            VmCpuConfigurationVariable = Variable("VmCpuConfiguration", "Number of CPUs", typeof(string), "2");
            VmMemoryConfigurationVariable = Variable("VmMemoryConfiguration", "Memory (MB)", typeof(string), "4096");
            // The default List is built from an array of choices and a second string that is one
            // of them, as the firmware variable below does with "EFI".
            CreateVmFromOptionVariable = Variable("CreateVmFromOption", "Create from", typeof(List), new List(new[] { "Template", "VirtualDisk" }, "Template"));
            VirtualDiskNameVariable = Variable("VirtualDiskName", "Virtual disk", typeof(string), string.Empty);
            GuestOperatingSystemNameVariable = Variable("GuestOperatingSystemName", "Guest operating system", typeof(string), "windows9Server64Guest");
            GuestOperatingSystemFirmwareVariable = Variable("GuestOperatingSystemFirmware", "Firmware", typeof(List), new List(new[] { "BIOS", "EFI" }, "EFI"));
            EfiSecureBootVariable = Variable("EfiSecureBoot", "EFI secure boot", typeof(bool), true);
            TemplateNameVariable = Variable("TemplateName", "Template", typeof(string), string.Empty);
            // These two properties lack the Variable suffix of their neighbours but are still
            // WellKnownVariable, so Variables lists them; their keys are
            // "Hypervisor.ImageLocation" and "Hypervisor.MaxSimultaneousDeployments".
            ImageLocation = Variable("ImageLocation", "Image location", typeof(string), string.Empty);
            MaxSimultaneousDeployments = Variable("MaxSimultaneousDeployments", "Simultaneous deployments", typeof(string), "2");
        }

        public WellKnownVariable ServerUrlVariable { get; }
        public WellKnownVariable CredentialsVariable { get; }
        public WellKnownVariable ServerAcceptAllCertificatesVariable { get; }
        public WellKnownVariable AdCredentialsConfigVariable { get; }
        public WellKnownVariable AdDomainConfigVariable { get; }
        public WellKnownVariable LocalAdminCredentialsVariable { get; }
        public WellKnownVariable StorageNameVariable { get; }
        public WellKnownVariable HostNameVariable { get; }
        public WellKnownVariable NetworkNameVariable { get; }
        public WellKnownVariable VmNameVariable { get; }
        public WellKnownVariable VmCpuConfigurationVariable { get; }
        public WellKnownVariable VmMemoryConfigurationVariable { get; }
        public WellKnownVariable CreateVmFromOptionVariable { get; }
        public WellKnownVariable VirtualDiskNameVariable { get; }
        public WellKnownVariable GuestOperatingSystemNameVariable { get; }
        public WellKnownVariable GuestOperatingSystemFirmwareVariable { get; }
        public WellKnownVariable EfiSecureBootVariable { get; }
        public WellKnownVariable TemplateNameVariable { get; }
        public WellKnownVariable ImageLocation { get; }
        public WellKnownVariable MaxSimultaneousDeployments { get; }
    }

    public class ImagingPlugin : WellKnownPlugin
    {
        public ImagingPlugin() : base("Imaging")
        {
            SealCommandVariable = Variable("SealCommand", "Seal command", typeof(string), string.Empty);
            SealCommandParametersVariable = Variable("SealCommandParameters", "Seal command parameters", typeof(string), string.Empty);
            WaitForSealCommandVariable = Variable("WaitForSealCommand", "Wait for the seal command", typeof(bool), true);
            ShutdownMachineVariable = Variable("ShutdownMachine", "Shut down the machine", typeof(bool), true);
            CreateSnapshotAfterSealCommandVariable = Variable("CreateSnapshotAfterSealCommand", "Create a snapshot after sealing", typeof(bool), false);
            // ImageFinalizationAction and ImageBuildRegularity are List-typed with a null
            // DefaultValue, unlike the Hypervisor's List settings.
            ImageFinalizationAction = Variable("ImageFinalizationAction", "Image finalization", typeof(List));
            EnableAutomaticImageCreationVariable = Variable("EnableAutomaticImageCreation", "Enable automatic image creation", typeof(bool), false);
            RemoveAmAfterFirstBootVariable = Variable("RemoveAmAfterFirstBoot", "Remove AM after the first boot", typeof(bool), false);
            TemplateComputerNetbiosNameVariable = Variable("TemplateComputerNetbiosName", "Template computer NetBIOS name", typeof(string), string.Empty);
            EnableScheduledImageBuildVariable = Variable("EnableScheduledImageBuild", "Enable scheduled image builds", typeof(bool), false);
            ImageBuildStartTimeVariable = Variable("ImageBuildStartTime", "Image build start time", typeof(string), string.Empty);
            ImageBuildRegularityVariable = Variable("ImageBuildRegularity", "Image build regularity", typeof(List));
            // The recurrence is held as the string "1" rather than a number, and the start time
            // and week days as strings defaulting to empty.
            ImageBuildRecurrenceVariable = Variable("ImageBuildRecurrence", "Image build recurrence", typeof(string), "1");
            ImageBuildWeekDaysVariable = Variable("ImageBuildWeekDays", "Image build week days", typeof(string), string.Empty);
        }

        public WellKnownVariable SealCommandVariable { get; }
        public WellKnownVariable SealCommandParametersVariable { get; }
        public WellKnownVariable WaitForSealCommandVariable { get; }
        public WellKnownVariable ShutdownMachineVariable { get; }
        public WellKnownVariable CreateSnapshotAfterSealCommandVariable { get; }
        public WellKnownVariable ImageFinalizationAction { get; }
        public WellKnownVariable EnableAutomaticImageCreationVariable { get; }
        public WellKnownVariable RemoveAmAfterFirstBootVariable { get; }
        public WellKnownVariable TemplateComputerNetbiosNameVariable { get; }
        public WellKnownVariable EnableScheduledImageBuildVariable { get; }
        public WellKnownVariable ImageBuildStartTimeVariable { get; }
        public WellKnownVariable ImageBuildRegularityVariable { get; }
        public WellKnownVariable ImageBuildRecurrenceVariable { get; }
        public WellKnownVariable ImageBuildWeekDaysVariable { get; }
    }

    /// <summary>
    /// One instance of each plugin, created with the collection; because ids come from names,
    /// another WellKnownPlugins instance holds different objects with the same ids.
    /// </summary>
    public class WellKnownPlugins : IEnumerable<WellKnownPlugin>
    {
        public DeploymentPlugin Deployment { get; } = new DeploymentPlugin();
        public SystemConfigurationPlugin SystemConfiguration { get; } = new SystemConfigurationPlugin();
        public SecurityPlugin Security { get; } = new SecurityPlugin();
        public ActiveDirectoryPlugin ActiveDirectory { get; } = new ActiveDirectoryPlugin();
        public SccmConnectorPlugin SccmConnector { get; } = new SccmConnectorPlugin();
        public HypervisorPlugin Hypervisor { get; } = new HypervisorPlugin();
        public ImagingPlugin Imaging { get; } = new ImagingPlugin();

        public IEnumerator<WellKnownPlugin> GetEnumerator()
        {
            // Enumerates the seven plugins in this fixed order; a plugin added as a property stays
            // out of enumeration until it is also added to this array.
            return new WellKnownPlugin[] { Deployment, SystemConfiguration, Security, ActiveDirectory, SccmConnector, Hypervisor, Imaging }
                .AsEnumerable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// An event map known only by its name; its key is "WellKnownEventMap." plus that name, spaces
    /// included, as in "WellKnownEventMap.Golden image".
    /// </summary>
    public class WellKnownEventMap : WellKnownEntity
    {
        public WellKnownEventMap(string name) : base(name)
        {
        }
    }

    public class WellKnownEventMaps
    {
        public WellKnownEventMap DefaultEventMap { get; } = new WellKnownEventMap("Default");
        public WellKnownEventMap GoldenImageEventMap { get; } = new WellKnownEventMap("Golden image");
    }

    /// <summary>
    /// A template field: a WellKnownVariable owned by the template's name, with a null default,
    /// plus whether an action must fill it in. Execute command's Command field gets the key
    /// "Execute command.Command".
    /// </summary>
    public class WellKnownField : WellKnownVariable
    {
        public WellKnownField(string template, string name, string friendlyName, Type type, bool isRequired)
            : base(template, name, friendlyName, type, null)
        {
            IsRequired = isRequired;
        }

        public bool IsRequired { get; }
    }

    /// <summary>
    /// A kind of action that an action set runs, with the fields that each action of that kind fills in.
    /// </summary>
    public class WellKnownActionItemTemplate : WellKnownEntity
    {
        /// <summary>
        /// Each tuple becomes a field owned by this template's name, so field ids do not depend on
        /// the template's class, while the template's own id does; fields keep the order given.
        /// </summary>
        public WellKnownActionItemTemplate(string name, params (string Name, string FriendlyName, Type Type, bool IsRequired)[] fields) : base(name)
        {
            Fields = fields.Select(f => new WellKnownField(name, f.Name, f.FriendlyName, f.Type, f.IsRequired)).ToList();
        }

        public List<WellKnownField> Fields { get; }

        /// <summary>
        /// Returns the first field with exactly this name, compared case-sensitively; First throws
        /// InvalidOperationException when none matches, and among duplicate names only the first is
        /// ever returned.
        /// </summary>
        protected WellKnownField Field(string name)
        {
            return Fields.First(f => f.Name == name);
        }
    }

    /// <summary>
    /// Being its own class, its id comes from "SccmInstallTemplate.Sccm install" rather than the
    /// "WellKnownActionItemTemplate." prefix of the other templates. Its fields' keys are "Sccm
    /// install.PackageId" and "Sccm install.ProgramName".
    /// </summary>
    public class SccmInstallTemplate : WellKnownActionItemTemplate
    {
        public SccmInstallTemplate() : base("Sccm install",
            ("PackageId", "SCCM package id", typeof(string), true),
            ("ProgramName", "SCCM program", typeof(string), true))
        {
        }

        /// <summary>
        /// Searches Fields on each access and returns the same WellKnownField object every time.
        /// </summary>
        public WellKnownField SccmPackageIdField => Field("PackageId");
        public WellKnownField SccmProgramNameField => Field("ProgramName");
    }

    /// <summary>
    /// Holds one instance of each of the five templates; the four plain ones are built inline from
    /// their field tuples.
    /// </summary>
    public class WellKnownActionItemTemplates : IEnumerable<WellKnownActionItemTemplate>
    {
        public WellKnownActionItemTemplate ExecuteCommandTemplate { get; } = new WellKnownActionItemTemplate("Execute command",
            ("Command", "Command", typeof(string), true), ("Arguments", "Arguments", typeof(string), false));
        /// <summary>
        /// Source fields are typed ImportedFile or ImportedFolder while destinations are plain
        /// strings; all four fields of these two templates are required.
        /// </summary>
        public WellKnownActionItemTemplate CopyFileTemplate { get; } = new WellKnownActionItemTemplate("Copy file",
            ("Source", "Source", typeof(ImportedFile), true), ("Destination", "Destination", typeof(string), true));
        public WellKnownActionItemTemplate CopyFolderTemplate { get; } = new WellKnownActionItemTemplate("Copy folder",
            ("Source", "Source", typeof(ImportedFolder), true), ("Destination", "Destination", typeof(string), true));
        public WellKnownActionItemTemplate MsiInstallTableTemplate { get; } = new WellKnownActionItemTemplate("Msi install table",
            ("Msi", "MSI file", typeof(ImportedFile), true));
        public SccmInstallTemplate SccmInstallTemplate { get; } = new SccmInstallTemplate();

        public IEnumerator<WellKnownActionItemTemplate> GetEnumerator()
        {
            // The array's element type is inferred as WellKnownActionItemTemplate, which
            // SccmInstallTemplate derives from; the order is fixed as written, and a new template
            // property must be added here to be enumerated.
            return new[] { ExecuteCommandTemplate, CopyFileTemplate, CopyFolderTemplate, MsiInstallTableTemplate, SccmInstallTemplate }
                .AsEnumerable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Entry point to the catalogue: each collection is created once by the class's static
    /// initialization and then shared by all callers in the process.
    /// </summary>
    public static class WellKnown
    {
        public static WellKnownPlugins Plugins { get; } = new WellKnownPlugins();

        public static WellKnownEventMaps EventMaps { get; } = new WellKnownEventMaps();

        public static WellKnownActionItemTemplates ActionItemTemplates { get; } = new WellKnownActionItemTemplates();
    }
}
