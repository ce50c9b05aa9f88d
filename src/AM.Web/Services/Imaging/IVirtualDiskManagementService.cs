using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Imaging.Images;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Services.Imaging
{
/// <summary>
/// Manages recipe images.
/// </summary>
    public interface IVirtualDiskManagementService
    {
        /// <summary>
        /// Gets information about an existing images list.
        /// </summary>
        Task<IEnumerable<RecipeListItemDto>> GetImageList(Guid environmentId, bool includeRecipeInfo);

        /// <summary>
        /// Gets image status for all recipes
        /// </summary>
        Task<IEnumerable<RecipeImageStatuses>> GetRecipeImageStatus(Guid environmentId);
    }
}
