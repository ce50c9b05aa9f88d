/*
 * Display strings for three image finalization choices, paired with an enum that lists the same
 * choices in the same order.
 */
namespace AM.Web.Models.Imaging
{
    public static class ImageFinalizationAction
    {
        public const string DoNothing = "Do nothing";
        public const string StoreDisk = "Store disk";
        public const string ConvertToTemplate = "Convert to template";
    }

    public enum ImageFinalizationActionType
    {
        DoNothing,
        StoreDisk,
        ConvertToTemplate
    }
}
