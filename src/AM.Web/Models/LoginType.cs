/*
 * Sign-in methods, with ActiveDirectory as the enum's zero default.
 */
namespace AM.Web.Models
{
    public enum LoginType
    {
        ActiveDirectory,
        Google,
        Microsoft,
        Facebook
    }
}
