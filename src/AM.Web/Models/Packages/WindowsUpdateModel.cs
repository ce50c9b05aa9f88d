/*
 * The four update switches, with the same names as in CollectionConfigurationDto but without the
 * credential fields.
 */
namespace AM.Web.Models.Packages
{
    public class WindowsUpdateModel
    {
        public bool EnableUpdates { get; set; }
        public bool IncludeMsUpdates { get; set; }
        public bool IncludeRecommendedUpdates { get; set; }
        public bool IncludeOtherUpdates { get; set; }
    }
}
