/*
 * Builds, for each of three fixed plugin ids, the list of action item templates from an
 * environment's repository that the plugin may use, leaving out one blacklisted template.
 * GetAvailableActionSetActions reads the templates once and projects each plugin id through
 * GetPluginActionTemplates, which filters, maps templates and their fields to DTOs, and sorts by
 * name. The returned sequences are deferred LINQ, so the filtering and mapping run only when a
 * caller enumerates them.
 */
namespace AM.Web.Services.Packaging;

using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AM.Web.Models.Packages;
using AM.Web.Models.Utilities;
using AM.Web.Models.Variables;
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Data.WellKnown;

/// <summary>
/// Provides the action item templates that can be used by the well-known plugins
/// </summary>
public class ActionItemTemplateService : IActionItemTemplateService
{
    /// <summary>
    /// Gets all the available action item templates.
    /// </summary>
    /// <returns>The action item templates usable by each of the deployment, system configuration and security plugins.</returns>
    public IEnumerable<PluginActionItemTemplatesDto> GetAvailableActionSetActions(Guid environmentId)
    {
        var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                                           .GetById(environmentId)
                                           .Repository;
        // Read once and shared by all three plugin projections below.
        var templates = repository.GetActionItemTemplates();
        var pluginsWithAdditionalBlacklistedTemplates = new[]
        {
            WellKnown.Plugins.Deployment.Id,
            WellKnown.Plugins.SystemConfiguration.Id,
            WellKnown.Plugins.Security.Id,
        };

        return pluginsWithAdditionalBlacklistedTemplates.Select(id =>
        {
            var result = new PluginActionItemTemplatesDto();
            result.Id = id;
            // Every plugin gets the same one-item blacklist.
            result.Templates = GetPluginActionTemplates(
                templates, id, blackListedActionIds: new[]
                {
                    WellKnown.ActionItemTemplates.MsiInstallTableTemplate.Id,
                });
            return result;
        });
    }

    /// <summary>
    /// A template is kept for a plugin only if its UsablePlugins contains pluginId and its Id is
    /// not blacklisted. A template usable by both Deployment and Security therefore shows up in
    /// both groups.
    /// </summary>
    private IEnumerable<ActionItemTemplateDto> GetPluginActionTemplates(IEnumerable<AmActionItemTemplate> templates, Guid pluginId, params Guid[] blackListedActionIds)
    {
        // A field with no VariableValue maps to a null Value instead of throwing. The final list
        // is ordered by Name, ascending.
        return templates.Where(actionTemplate => actionTemplate.UsablePlugins.Contains(pluginId))
                        .Where(actionTemplate => !blackListedActionIds.Contains(actionTemplate.Id))
                        .Select(actionTemplate => new ActionItemTemplateDto
                        {
                            Name = actionTemplate.Name,
                            Id = actionTemplate.Id,
                            Variables = actionTemplate.Fields.Select(variable => new AmVariableModel
                            {
                                Name = variable.Name,
                                Value = variable.VariableValue?.Value,
                                Id = variable.Id.ToString(),
                                Description = variable.Description,
                                FriendlyName = variable.FriendlyName,
                                Type = variable.Type.GetAmVariableType(),
                                IsRequired = variable.IsRequired,
                            }),
                        })
                        .OrderBy(actionTemplate => actionTemplate.Name);
    }
}
