using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Data;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Manages resources used to create images (ISO Packages and Virtual Disks)
    /// </summary>
    public interface IImageManagementService
    {
        /// <summary>
        /// Gets the image manager model for specified environment.
        /// </summary>
        /// <param name="environmentId">Environment in which the collection exists.</param>
        /// <param name="collectionId">Collection whose recipe is retrieved.</param>
        RecipeModel GetRecipeModel(Guid environmentId, Guid collectionId);

        /// <summary>
        /// Gets the virtual machine details.
        /// </summary>
        /// <param name="environmentId">Environment in which the collection exists.</param>
        Task<HypervisorResourcesModel> GetVirtualMachineDetails(Guid environmentId);

        /// <summary>
        /// Returns the virtual disks for the recipe in the environment as strings. Unlike recipe
        /// retrieval and saving, this call is asynchronous.
        /// </summary>
        Task<List<string>> GetVirtualDisks(Guid environmentId, Guid recipeId);

        /// <summary>
        /// Deletes a virtual image.
        /// </summary>
        /// <param name="environmentId">Environment id in which the image is attached to a tenant</param>
        /// <param name="recipeId">The identifier of the recipe</param>
        /// <param name="imageName">Name of the image to delete.</param>
        /// <param name="deleteVirtualDisk">Whether or not to delete the virtual disk that the image is based off</param>
        Task DeleteImage(Guid environmentId, Guid recipeId, string imageName, bool deleteVirtualDisk);

        /// <summary>
        /// Saves a new recipe.
        /// </summary>
        /// <param name="model">Model with recipe info.</param>
        /// <param name="environmentId">Id for the environment in which the resource'll be saved.</param>
        /// <param name="author">Author of the recipe.</param>
        RecipeModel SaveRecipe(RecipeCreationModel model, Guid environmentId, string author);
    }
}
