/*
 * Kinds of data change: creation, modification or deletion.
 */
namespace AM.Web.Models.Data.Update
{
    public enum DataUpdateType
    {
        Created,
        Modified,
        Deleted
    }
}
