using System;
using System.Collections.Generic;
using AM.Web.Models.Packages;

namespace AM.Web.Services.Packaging
{
    /// <summary>
    /// Service that returns collection of action items that are included in plugins as templates
    /// </summary>
    public interface IActionItemTemplateService
    {
        /// <summary>
        /// Retreives all the action set actions that are available to user from plugins.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        IEnumerable<PluginActionItemTemplatesDto> GetAvailableActionSetActions(Guid environmentId);
    }
}
