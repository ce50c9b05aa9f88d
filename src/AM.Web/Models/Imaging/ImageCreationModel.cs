/*
 * A CollectionIdentifier extended with the computer, task and session Ids of an image creation.
 */
using System;
using AM.Web.Models.Packages;
using AM.Web.Models.Utilities;

namespace AM.Web.Models.Imaging
{
    public class ImageCreationModel : CollectionIdentifier
    {
        public Guid ComputerId { get; set; }
        public Guid TaskId { get; set; }
        public Guid SessionId { get; set; }
    }
}
