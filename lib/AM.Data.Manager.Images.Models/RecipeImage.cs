using System;

namespace AM.Data.Manager.Images.Models
{
    /// <summary>
    /// An image that a build of a recipe stored: its virtual disk at the image location.
    /// </summary>
    public class RecipeImage
    {
        public DateTime CreationDate { get; set; }

        public Guid EnvironmentId { get; set; }

        public Guid RecipeId { get; set; }

        /// <summary>
        /// The disk as "[datastore] folder/name.vmdk".
        /// </summary>
        public string ImagePath { get; set; }
    }
}
