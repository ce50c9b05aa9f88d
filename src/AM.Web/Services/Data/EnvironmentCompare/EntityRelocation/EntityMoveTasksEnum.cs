/*
 * Export, transfer and import tasks, numbered 0 to 2 in declared order.
 */
namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    public enum EntityMoveTasksEnum
    {
        Export, Transfer, Import
    }
}
