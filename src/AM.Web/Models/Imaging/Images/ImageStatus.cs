/*
 * Image states, with Loading as the enum's zero default.
 */
namespace AM.Web.Models.Imaging.Images
{
    public enum ImageStatus
    {
        Loading,
        Exists,
        NotExists,
        Unknown
    }
}
