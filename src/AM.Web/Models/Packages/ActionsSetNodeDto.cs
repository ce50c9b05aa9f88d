/*
 * Action-set tree node holding action nodes as children, with a filter expression and a
 * nested-sets flag.
 */
using AM.Data.WellKnown;

namespace AM.Web.Models.Packages
{
    public class ActionsSetNodeDto : PackageActionTreeNodeDto<ActionsNodeDto>
    {
        public string FilterExpression { get; set; }
        public bool HasNestedActionSets { get; set; }
    }
}
