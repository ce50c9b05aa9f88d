/*
 * Gives the status of one image path for a recipe. RecipeImageStatuses groups such entries under a
 * single recipe Id.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Imaging.Images
{
    public class RecipeImageStatus
    {
        public Guid RecipeId { get; set; }
        public string ImagePath { get; set; }
        public ImageStatus ImageStatus { get; set; }
    }
    
    public class RecipeImageStatuses
    {
        public Guid RecipeId { get; set; }
        public List<RecipeImageStatus> ImageStatuses { get; set; }
    }
}
