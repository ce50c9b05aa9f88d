/*
 * Reads and writes one environment's image management settings. Reads gather AD, vCenter and image
 * location values through the plugin variables handler, and scheduled build values from the
 * environment's imaging variables. A second read overload returns a collection's overridden
 * scheduling values and leaves unset ones null. Saving writes AD and vCenter values into the
 * hypervisor plugin's global variables and scheduling values into the imaging plugin, saving each
 * plugin after its own changes. An empty incoming password keeps the stored one, and the AD
 * credential test can reuse the stored password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.Manager.Images.Scheduling;
using AM.Web.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Imaging.Extensions;
using AM.Web.Models.Imaging;
using AutomationMachine.Data.Domain.Extensions;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;
using AM.Web.Models.ActiveDirectory;
using AM.Web.Utilities;
using AutomationMachine.Data;
using AM.Data.WellKnown;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Represents configuration for Image Management module. 
    /// </summary>
    public class ImageManagementConfigurationService : IImageManagementConfigurationService
    {
        /// <summary>
        /// The second constructor argument is passed as null; scheduling is filled in afterwards
        /// from environment-level variables only.
        /// </summary>
        public ImageCreationConfigurationModel GetConfiguration(Guid environmentId)
        {
            var pluginHandler = new ImageCreationPluginVariablesHandler();
            var adConfiguration = pluginHandler.GetAdConfigurationFromHypervisorPlugin(environmentId);
            var adConfigurationDto = AdConfigurationDto.FromAdConfigurationModel(adConfiguration);
            var vcenterConfiguration = ImageCreationPluginVariablesHandler.GetVCenterConfigurationFromHyperVisorPlugin(environmentId);
            var vcenterConfigurationDto = VCenterConfigurationDto.FromVCenterConfigurationModel(vcenterConfiguration);
            var imageLocation = pluginHandler.GetImageLocationPathFromHypervisorPlugin(environmentId);

            var configurationModel = new ImageCreationConfigurationModel(adConfigurationDto, null, vcenterConfigurationDto)
            {
                ImageLocationPath = imageLocation,
            };

            configurationModel.ImageSchedulingConfiguration = GetImageSchedulingConfiguration(environmentId);

            return configurationModel;
        }

        /// <summary>
        /// Missing variables fall back to defaults: disabled, no start time, OneTime regularity and
        /// recurrence 0. The "as" casts give null when a stored value has another type, which then
        /// takes the same defaults.
        /// </summary>
        public ImageSchedulingConfigurationModel GetImageSchedulingConfiguration(Guid environmentId)
        {
            var environment = AmRepository.GetDataManagerRepository(environmentId).GetEnvironment();
            var enabled = (bool?)environment.GetVariable(WellKnown.Plugins.Imaging.EnableScheduledImageBuildVariable.Id, 
                WellKnown.Plugins.Imaging.Id)?.Value;
            var startTime = environment.GetVariable(WellKnown.Plugins.Imaging.ImageBuildStartTimeVariable.Id,
                WellKnown.Plugins.Imaging.Id)?.Value as string;
            var regularity = environment.GetVariable(WellKnown.Plugins.Imaging.ImageBuildRegularityVariable.Id,
                WellKnown.Plugins.Imaging.Id)?.Value as List;
            var recurrence = environment.GetVariable(WellKnown.Plugins.Imaging.ImageBuildRecurrenceVariable.Id,
                WellKnown.Plugins.Imaging.Id)?.Value as string;
            var weekDays = environment.GetVariable(WellKnown.Plugins.Imaging.ImageBuildWeekDaysVariable.Id,
                WellKnown.Plugins.Imaging.Id)?.Value as string;

            var taskRegularity = ParseTaskRegularity(regularity);

            // The parse result is ignored: null, non-numeric or out-of-range text such as "40000"
            // leaves buildRecurrence at 0.
            short.TryParse(recurrence, out var buildRecurrence);

            var week = WeekDaysConverter.ConvertToEnumList(weekDays);

            var buildStartTime = ParseBuildStartTime(startTime);

            var configuration = new ImageSchedulingConfigurationModel()
            {
                SchedulingEnabled = enabled ?? false,
                StartTime = buildStartTime,
                Regularity = taskRegularity,
                BuildRecurrence = buildRecurrence,
                WeekDays = week,
            };

            return configuration;
        }

        public ImageSchedulingConfigurationModel GetImageSchedulingConfiguration(Guid environmentId, Guid collectionId)
        {
            // An empty id short-circuits to a model with no overrides, before any repository
            // access.
            if (collectionId == Guid.Empty)
            {
                return new ImageSchedulingConfigurationModel();
            }

            var environment = AmRepository.GetDataManagerRepository(environmentId).GetEnvironment();
            // First throws InvalidOperationException when the environment has no collection with
            // this id.
            var collection = environment.Collections.First(c => c.Id == collectionId);

            // Matching on ParentId as well keeps a variable with the same Id from another plugin
            // from being picked up.
            var collectionEnabled = (bool?)collection.OverriddenVariables
                .FirstOrDefault(v => v.Id == WellKnown.Plugins.Imaging.EnableScheduledImageBuildVariable.Id
                    && v.ParentId == WellKnown.Plugins.Imaging.Id)?
                .Value;

            var collectionStartTime = collection.OverriddenVariables
                .FirstOrDefault(v => v.Id == WellKnown.Plugins.Imaging.ImageBuildStartTimeVariable.Id
                    && v.ParentId == WellKnown.Plugins.Imaging.Id)?
                .Value as string;

            var collectionRegularity = collection.OverriddenVariables
                .FirstOrDefault(v => v.Id == WellKnown.Plugins.Imaging.ImageBuildRegularityVariable.Id
                    && v.ParentId == WellKnown.Plugins.Imaging.Id)?
                .Value as List;

            var collectionRecurrence = collection.OverriddenVariables
                .FirstOrDefault(v => v.Id == WellKnown.Plugins.Imaging.ImageBuildRecurrenceVariable.Id
                    && v.ParentId == WellKnown.Plugins.Imaging.Id)?
                .Value as string;
            // Parsed eagerly, but used below only when an override exists; an override of "abc"
            // therefore reads back as 0.
            short.TryParse(collectionRecurrence, out var buildRecurrence);

            var collectionWeekDays = collection.OverriddenVariables
                .FirstOrDefault(v => v.Id == WellKnown.Plugins.Imaging.ImageBuildWeekDaysVariable.Id
                    && v.ParentId == WellKnown.Plugins.Imaging.Id)?
                .Value as string;

            // Unlike the environment overload, no defaults are applied: each null field means the
            // collection does not override that setting.
            var configuration = new ImageSchedulingConfigurationModel()
            {
                SchedulingEnabled = collectionEnabled,
                StartTime = ParseBuildStartTime(collectionStartTime),
                Regularity = collectionRegularity is not null ? ParseTaskRegularity(collectionRegularity) : null,
                BuildRecurrence = collectionRecurrence is not null ? buildRecurrence : null,
                WeekDays = collectionWeekDays is not null ? WeekDaysConverter.ConvertToEnumList(collectionWeekDays) : null
            };

            return configuration;
        }

        /// <summary>
        /// A null or empty value gives OneTime. Otherwise Enum.Parse is case-sensitive and throws
        /// ArgumentException for a name that is not a TaskRegularity member.
        /// </summary>
        private static TaskRegularity ParseTaskRegularity(List regularityValue)
        {
            var regularity = TaskRegularity.OneTime;
            if (!string.IsNullOrEmpty(regularityValue?.Value))
            {
                regularity = Enum.Parse<TaskRegularity>(regularityValue.Value);
            }

            return regularity;
        }

        /// <summary>
        /// Parsing uses the current culture. Seconds and sub-seconds are dropped and the result is
        /// marked Utc without shifting the clock value, so a parsed 14:35:50 becomes 14:35:00 Utc.
        /// </summary>
        private static DateTime? ParseBuildStartTime(string startTimeValue)
        {
            DateTime? dateTime = null;
            if (!string.IsNullOrEmpty(startTimeValue))
            {
                dateTime = DateTime.Parse(startTimeValue);
                dateTime = new DateTime(dateTime.Value.Year, dateTime.Value.Month, dateTime.Value.Day, dateTime.Value.Hour, dateTime.Value.Minute, 0, DateTimeKind.Utc);
            }

            return dateTime;
        }

        /// <summary>
        /// The three saves run in order and each saves its plugin separately, so if a later step
        /// throws, the changes already saved by earlier steps remain.
        /// </summary>
        public void SaveConfiguration(Guid environmentId, ImageManagementConfigurationModel model)
        {
            SaveAdConfiguration(environmentId, model.ActiveDirectoryConfiguration);
            SaveVCenterConfiguration(environmentId, model.VCenterConfiguration);
            SaveImageSchedulingConfiguration(environmentId, model.ImageSchedulingConfiguration);
        }

        /// <summary>
        /// The credentials object is changed in place and persisted by plugin.Save. A blank
        /// password keeps the stored one, but the user name and domain are always overwritten, even
        /// with empty values.
        /// </summary>
        private void SaveAdConfiguration(Guid environmentId, AdConfigurationModel model)
        {
            var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);

            var credentialsVariable = (Credentials)plugin.GlobalVariables
                .GetItem(WellKnown.Plugins.Hypervisor.AdCredentialsConfigVariable.Id).Value;
            var domainVariable = plugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.AdDomainConfigVariable.Id);

            credentialsVariable.Password = !string.IsNullOrEmpty(model.ServiceAccountPassword)
                ? model.ServiceAccountPassword
                : credentialsVariable.Password;
            credentialsVariable.UserName = model.ServiceAccount;
            domainVariable.Value = model.DomainFqdn;
            plugin.Save();
        }

        /// <summary>
        /// Same password rule as the AD save. The server URL, the certificate flag and the image
        /// location are overwritten each time.
        /// </summary>
        private void SaveVCenterConfiguration(Guid environmentId, VCenterConfigurationModel model)
        {
            var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);

            var credentialsVariable = (Credentials)plugin.GlobalVariables
                .GetItem(WellKnown.Plugins.Hypervisor.CredentialsVariable.Id).Value;
            var serverVariable = plugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ServerUrlVariable.Id);
            var acceptAllCertificatesVariable = plugin.GlobalVariables.
                GetItem(WellKnown.Plugins.Hypervisor.ServerAcceptAllCertificatesVariable.Id);

            credentialsVariable.Password = !string.IsNullOrEmpty(model.ServiceAccountPassword) 
                ? model.ServiceAccountPassword 
                : credentialsVariable.Password;
            credentialsVariable.UserName = model.ServiceAccount;
            serverVariable.Value = model.Server;
            acceptAllCertificatesVariable.Value = model.AcceptAllCertificates;

            var imageLocationVariable = plugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ImageLocation.Id);
            // A plugin without an image location variable gets one created as a shared variable
            // owned by the hypervisor plugin, overridable at environment scope, before the value
            // is assigned.
            if (imageLocationVariable is null)
            {
                imageLocationVariable = AmVariable.NewAmVariable(environmentId);
                imageLocationVariable.Id = WellKnown.Plugins.Hypervisor.ImageLocation.Id;
                imageLocationVariable.Name = WellKnown.Plugins.Hypervisor.ImageLocation.Name;
                imageLocationVariable.FriendlyName = WellKnown.Plugins.Hypervisor.ImageLocation.FriendlyName;
                imageLocationVariable.OriginId = plugin.Id;
                imageLocationVariable.VariableScope = VariableScope.Shared;
                imageLocationVariable.OverrideRules.Add(Scope.Environment);
                imageLocationVariable.Type = typeof(string);
                plugin.GlobalVariables.Add(imageLocationVariable);
            }

            imageLocationVariable.Value = model.ImageLocation;

            plugin.Save();
        }

        /// <summary>
        /// The enabled flag is always written. The other fields are written only when scheduling is
        /// enabled, so disabling leaves the stored start time, regularity, recurrence and week days
        /// as they were.
        /// </summary>
        private void SaveImageSchedulingConfiguration(Guid environmentId, ImageSchedulingConfigurationModel model)
        {
            var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.Imaging.Id, environmentId);
            plugin.SetPluginVariableValue(environmentId,
                WellKnown.Plugins.Imaging.EnableScheduledImageBuildVariable,
                typeof(bool),
                model.SchedulingEnabled,
                false);

            if (model.SchedulingEnabled == true)
            {
                plugin.SetPluginVariableValue(environmentId,
                    WellKnown.Plugins.Imaging.ImageBuildStartTimeVariable,
                    typeof(string),
                    model.StartTime?.ToAmVariableValue(),
                    false);

                plugin.SetPluginVariableValue(environmentId,
                    WellKnown.Plugins.Imaging.ImageBuildRegularityVariable,
                    typeof(List),
                    model.Regularity?.ToAmVariableValue(),
                    false);

                // When enabled, only Daily and Weekly are accepted. OneTime or null throws
                // NotSupportedException after the start time and regularity calls and before
                // plugin.Save is reached.
                switch (model.Regularity)
                {
                    // Daily writes only the recurrence; stored week days are left untouched.
                    case TaskRegularity.Daily:
                        plugin.SetPluginVariableValue(environmentId,
                            WellKnown.Plugins.Imaging.ImageBuildRecurrenceVariable,
                            typeof(string),
                            model.BuildRecurrence.ToString(),
                            false);

                        break;
                    case TaskRegularity.Weekly:
                        plugin.SetPluginVariableValue(environmentId,
                            WellKnown.Plugins.Imaging.ImageBuildRecurrenceVariable,
                            typeof(string),
                            model.BuildRecurrence.ToString(),
                            false);
                        plugin.SetPluginVariableValue(environmentId,
                            WellKnown.Plugins.Imaging.ImageBuildWeekDaysVariable,
                            typeof(string),
                            model.WeekDays.ConvertToString(),
                            false);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            plugin.Save();
        }

        public Task<bool> TestActiveDirectoryCredentials(Guid environmentId, AdCredentialsModel credentialsModel)
        {
            var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);

            var credentialsVariable = (Credentials)plugin.GlobalVariables
                .GetItem(WellKnown.Plugins.Hypervisor.AdCredentialsConfigVariable.Id).Value;
            // The null-conditional access and the "as" cast give null when the domain variable is
            // missing or not a string.
            var storedDomain = plugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.AdDomainConfigVariable.Id)?.Value as string;

            // The stored password is only tried on the stored domain
            var password = !string.IsNullOrEmpty(credentialsModel.Password) || !string.Equals(credentialsModel.Domain, storedDomain, StringComparison.OrdinalIgnoreCase)
                ? credentialsModel.Password
                : credentialsVariable.Password;


            // The validation runs on the thread pool, and its boolean result becomes the task's
            // result, so callers await instead of blocking.
            return Task.Run(() => WindowsAccount.ValidateUserAccountCredentials(credentialsModel.Domain,
                credentialsModel.Username,
                password));
        }
    }
}
