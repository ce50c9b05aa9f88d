/*
 * Keeps the metadata of recipe images per environment in a single XML file, which XmlStore reads
 * and rewrites. An image is identified by its recipe id and its disk file name, compared
 * case-insensitively. Saving therefore replaces an earlier record of the same disk, deleting
 * removes it, and reads list a recipe's images oldest first. The async methods complete
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.Manager.Images.Models;
using AutomationMachine.Data;
using AutomationMachine.Data.XmlPersistor;

namespace AM.Data.Manager.Images
{
    public interface IImageDataReader
    {
        Task<IEnumerable<RecipeImage>> ReadRecipeImages(Guid environmentId, Guid recipeId);

        Task<RecipeImage> ReadRecipeImage(Guid environmentId, Guid recipeId, string imageName);
    }

    public interface IImageDataWriter
    {
        Task SaveRecipeImageData(RecipeImage recipeImage);

        void DeleteRecipeImageData(Guid environmentId, Guid recipeId, string imageName);
    }

    /// <summary>
    /// The images of the recipes of an environment, kept in config/RecipeImages.xml of the environment's folder.
    /// An image is named by the file name of its disk.
    /// </summary>
    public class ImageDataRepository : IImageDataReader, IImageDataWriter
    {
        private static string FileOf(Guid environmentId)
        {
            return Path.Combine(EnvironmentXmlRepository.GetEnvironmentFolder(environmentId), "config", "RecipeImages.xml");
        }

        private static string NameOf(RecipeImage image)
        {
            // Takes the text after the last '/' or ']'. Example: "[ds1] images/win10.vmdk" gives
            // "win10.vmdk", and "[ds1] win10.vmdk" gives the same name once the space is trimmed.
            // A null path gives an empty name.
            return (image.ImagePath ?? string.Empty).Split('/', ']').Last().Trim();
        }

        private static bool Is(RecipeImage image, Guid recipeId, string imageName)
        {
            return image.RecipeId == recipeId && string.Equals(NameOf(image), imageName, StringComparison.OrdinalIgnoreCase);
        }

        public Task<IEnumerable<RecipeImage>> ReadRecipeImages(Guid environmentId, Guid recipeId)
        {
            // Sorted by CreationDate ascending, so the newest image comes last.
            return Task.FromResult(XmlStore.Load<List<RecipeImage>>(FileOf(environmentId))
                .Where(i => i.RecipeId == recipeId).OrderBy(i => i.CreationDate).AsEnumerable());
        }

        public Task<RecipeImage> ReadRecipeImage(Guid environmentId, Guid recipeId, string imageName)
        {
            return Task.FromResult(XmlStore.Load<List<RecipeImage>>(FileOf(environmentId)).FirstOrDefault(i => Is(i, recipeId, imageName)));
        }

        public Task SaveRecipeImageData(RecipeImage recipeImage)
        {
            Change(recipeImage.EnvironmentId, images =>
            {
                // Matching on the new record's own disk name keeps one record per recipe and disk;
                // the record's EnvironmentId picks the file.
                images.RemoveAll(i => Is(i, recipeImage.RecipeId, NameOf(recipeImage)));
                images.Add(recipeImage);
            });
            return Task.CompletedTask;
        }

        public void DeleteRecipeImageData(Guid environmentId, Guid recipeId, string imageName)
        {
            Change(environmentId, images => images.RemoveAll(i => Is(i, recipeId, imageName)));
        }

        private static void Change(Guid environmentId, Action<List<RecipeImage>> change)
        {
            XmlStore.Change(FileOf(environmentId), change);
        }
    }
}
