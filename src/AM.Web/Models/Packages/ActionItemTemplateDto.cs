/*
 * Pairs an action item template's id and name with its variable models;
 * PluginActionItemTemplatesDto groups these under one id.
 */
using System;
using System.Collections.Generic;
using AM.Data.WellKnown;
using AM.Web.Models.Variables;
using AutomationMachine.Data.Domain.Models.Variables;

namespace AM.Web.Models.Packages
{
    public class ActionItemTemplateDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public IEnumerable<AmVariableModel> Variables { get; set; }
    }
}
