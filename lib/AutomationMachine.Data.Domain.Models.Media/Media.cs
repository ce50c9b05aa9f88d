using System;
using System.IO;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.Domain.Models.Media
{
    /// <summary>
    /// A piece of software that packages install, kept in the media folder of the central folder.
    /// </summary>
    public class AmMediaInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string SoftwareName { get; set; }

        public string Vendor { get; set; }

        public string Language { get; set; }

        public string Version { get; set; }

        public static string GetMediaXmlPath(Guid mediaId)
        {
            return Path.Combine(DataFilePath.GetCentralPath(), "media", mediaId.ToString(), "Media.xml");
        }

        public static AmMediaInfo GetMediaInfo(Guid mediaId, object unused = null)
        {
            var path = GetMediaXmlPath(mediaId);
            return File.Exists(path) ? XmlStore.Load<AmMediaInfo>(path) : new AmMediaInfo { Id = mediaId };
        }
    }

    public class AmMediaRevision
    {
        public Guid MediaId { get; set; }

        public int RevisionNo { get; set; }

        /// <summary>
        /// The folder that holds the files of this revision, beside the media's XML file.
        /// </summary>
        public string GetRevisionFolder()
        {
            return Path.Combine(Path.GetDirectoryName(AmMediaInfo.GetMediaXmlPath(MediaId)), RevisionNo.ToString());
        }
    }
}
