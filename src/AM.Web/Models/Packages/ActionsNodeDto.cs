/*
 * Action tree node whose children are further action nodes, with its variables and an optional
 * reference to an action item template by id and name.
 */
using System;
using System.Collections.Generic;
using AM.Data.WellKnown;
using AM.Web.Models.Variables;

namespace AM.Web.Models.Packages
{
    public class ActionsNodeDto : PackageActionTreeNodeDto<ActionsNodeDto>
    {
        public List<AmVariableModel> Variables { get; set; }
        public Guid? ActionItemTemplateId { get; set; }
        public string ActionItemTemplateName { get; set; }
    }
}
