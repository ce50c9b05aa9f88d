/*
 * Groups the AD, vCenter and image scheduling configuration sections into one object.
 */
namespace AM.Web.Models.Imaging.Configuration
{
    public class ImageManagementConfigurationModel
    {
        public AdConfigurationModel ActiveDirectoryConfiguration { get; set; }
        public VCenterConfigurationModel VCenterConfiguration { get; set; }

        public ImageSchedulingConfigurationModel ImageSchedulingConfiguration { get; set; }
    }
}
