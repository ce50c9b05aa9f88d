using AM.Data.WellKnown;

namespace AM.Web.Models.Packages
{
    public class ActionsSetNodeDto : PackgeActionTreeNodeDto<ActionsNodeDto>
    {
        public string FilterExpression { get; set; }
        public bool HasNestedActionSets { get; set; }
    }
}
