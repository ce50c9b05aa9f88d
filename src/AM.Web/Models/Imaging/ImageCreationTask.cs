/*
 * Identifies an image creation task and its environment by Guid.
 */
using System;

namespace AM.Web.Models.Imaging
{
    public class ImageCreationTask
    {
        public Guid Id { get; set; }
        public Guid EnvironmentId { get; set; }
    }
}
