/*
 * Four local and remote movement options, numbered 0 to 3 in declared order.
 */
namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    public enum EntityMovementOptionsEnum
    {
        Local, LocalToRemote, RemoteToLocal, Remote
    }
}
