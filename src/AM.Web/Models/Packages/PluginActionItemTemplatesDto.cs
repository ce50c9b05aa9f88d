/*
 * Groups a set of action item templates under a single id.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Packages
{
    public class PluginActionItemTemplatesDto
    {
        public Guid Id { get; set; }
        public IEnumerable<ActionItemTemplateDto> Templates { get; set; }
    }
}
