/*
 * Three kinds of action component: ActionGroup, ActionSet and Action.
 */
namespace AM.Web.Models.Packages
{
    public enum ActionComponentType
    {
        ActionGroup,
        ActionSet,
        Action
    }
}
