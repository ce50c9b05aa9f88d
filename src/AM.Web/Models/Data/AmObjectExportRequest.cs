/*
 * Names one object in one environment to export, optionally including its media.
 */
using System;

namespace AM.Web.Models.Data
{
    public class AmObjectExportRequest
    {
        public Guid EnvironmentId { get; set; }
        public Guid ObjectId { get; set; }
        public bool IncludeMedia { get; set; }
    }
}
