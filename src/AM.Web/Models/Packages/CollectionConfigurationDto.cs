/*
 * Username, password, domain FQDN and update switches for a collection; IsPasswordSet is a
 * separate flag from the Password text itself.
 */
using Newtonsoft.Json;

namespace AM.Web.Models.Packages
{
    public class CollectionConfigurationDto
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsPasswordSet { get; set; }
        public string DomainFqdn { get; set; }
        public bool IncludeMsUpdates { get; set; }
        public bool IncludeRecommendedUpdates { get; set; }
        public bool IncludeOtherUpdates { get; set; }
        public bool EnableUpdates { get; set; }
    }
}
