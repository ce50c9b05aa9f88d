/*
 * A recipe's Id, name and description, listed together with its images.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Imaging.Images
{
    public class RecipeListItemDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<RecipeImageDto> Images { get; set; }
    }
}
