/*
 * Action-group tree node whose children are action sets, carrying the group's own variables.
 */
using System.Collections.Generic;
using AM.Web.Models.Variables;

namespace AM.Web.Models.Packages
{
    public class ActionsGroupNodeDto : PackageActionTreeNodeDto<ActionsSetNodeDto>
    {
        public List<AmVariableModel> Variables { get; set; }
    }
}
