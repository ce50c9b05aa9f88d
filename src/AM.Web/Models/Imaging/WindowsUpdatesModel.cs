/*
 * Windows Update options as nullable flags, so each can be true, false or left unset.
 */
namespace AM.Web.Models.Imaging
{
    public class WindowsUpdatesConfigurationModel
    {
        public bool? AutoinstallWindowsUpdates { get; set; }
        public bool? ManageWindowsUpdatesService { get; set; }
        public bool? IncludeRecommendedUpdates { get; set; }
        public bool? IncludeOtherUpdates { get; set; }
        public bool? EnableMicrosoftUpdate { get; set; }
    }
}
