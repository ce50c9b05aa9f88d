/*
 * One media revision, keyed by media id and revision number, with vendor, name, language and
 * version text.
 */
using System;

namespace AM.Web.Models.Packages
{
    public class MediaRevisionDto
    {
        public Guid MediaId { get; set; }
        public int RevisionNo { get; set; }
        public string Vendor { get; set; }
        public string SoftwareName { get; set; }
        public string Language { get; set; }
        public string Version { get; set; }
    }
}
