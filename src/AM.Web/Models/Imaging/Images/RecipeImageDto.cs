/*
 * One recipe image with its path, creation date and a name derived from the path.
 */
using System;

namespace AM.Web.Models.Imaging.Images
{
    public class RecipeImageDto
    {
        public Guid EnvironmentId { get; set; }
        public Guid RecipeId { get; set; }
        public string ImagePath { get; set; }
        public string ImageName
        {
            get
            {
                if (!string.IsNullOrEmpty(ImagePath))
                {
                    // The name is the text after the last forward slash: a/b/img.vmdk gives
                    // img.vmdk, and a/ gives empty. A null, empty or slash-free path gives empty,
                    // and backslashes are not split.
                    int lastDivision = ImagePath.LastIndexOf('/');
                    if (lastDivision != -1)
                    {
                        return ImagePath.Substring(lastDivision + 1);
                    }
                }

                return string.Empty;
            }
        }

        public DateTime CreationDate { get; set; }
    }
}
