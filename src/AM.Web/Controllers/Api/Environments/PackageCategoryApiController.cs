using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using AM.Web.Services.Data.Layers;
using AM.Web.Services.Wizard;
using System;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AM.Web.Models;
using AM.Web.Models.Imaging;
using AM.Web.Models.Packages;
using System.Collections.Generic;
using AM.Web.Services.Packaging;
using AM.Web.Models.Validation;
using Dependencies = AutomationMachine.Data.BusinessObjects.Dependencies;
using Exceptions = AutomationMachine.Data.Exceptions;

namespace AM.Web.Controllers.Api.Environments
{
    /// <summary>
    /// Allows management of package categories
    /// </summary>
    [Authorize]
    [Route("api/data")]
    public class PackageCategoryApiController : Controller
    {
        private readonly IPartialObjectService _partialObjectService;

        public PackageCategoryApiController(
            IPartialObjectService partialObjectService
        )
        {
            _partialObjectService = partialObjectService;
        }

        /// <summary>
        /// Gets all package categories
        /// </summary>
        /// <param name="environmentId">ID of the environment that the categories belong to</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/categories</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the categories belong to<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/categories")]
        public IActionResult GetEnvironmentCategories(string environmentId)
        {
            // The environment id is bound as a string and converted with GuidUtilities.ParseGuid.
            // It is not bound as a Guid by model binding.
            return new JsonResult(_partialObjectService.GetEnvironmentPackageCategories(GuidUtilities.ParseGuid(environmentId)));
        }

        /// <summary>
        /// Gets package category with specified id
        /// </summary>
        /// <param name="environmentId">ID of the environment that the category belongs to</param>
        /// <param name="categoryId">ID of the package category</param>
        /// <remarks>
        /// <b>Environment ID & Category ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/categories/CF7C0F46-0821-DDF3-9CDE-8068063B448F</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the category belongs to<p></p>
        /// <c>categoryId</c> - Guid of the package category<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/categories/{categoryId}")]
        public PackageCategoryDto GetEnvironmentCategory(Guid environmentId, Guid categoryId)
        {
            // The lookup takes the category id first and the environment id second, which is the
            // reverse of the route order.
            var packageCategory = AmPackageCategory.GetPackageCategory(categoryId,
                                               environmentId);
            return new PackageCategoryDto {Id = packageCategory.Id, Name = packageCategory.Name};
        }
        
        /// <summary>
        /// Deletes a package category
        /// </summary>
        /// <param name="environmentId">ID of the environment that the package group belongs to</param>
        /// <param name="categoryId">ID of the package group</param>
        /// <remarks>
        /// <b>Environment and Category ID</b> <code>api/data/environments/CE7B58AA-71AC-4ADB-8678-6247067E6691/categories/4BBDEDC7-FC17-4B6D-AFF7-377F25F9D0C8</code>
        ///
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the package group belongs to<p></p>
        /// <c>categoryId</c> - Guid of the package group<p></p>
        ///
        /// <b>Example Request Body</b>
        /// The delete method does not require a request body
        /// </remarks>
        [HttpDelete("environments/{environmentId}/categories/{categoryId}")]
        public IActionResult DeletePackageCategory(string environmentId, string categoryId)
        {
            (Dependencies.ApplicationContext.Current.GetContext<IDataManagerContainer>()).GetById(GuidUtilities.ParseGuid(environmentId)).Repository.DeletePackageCategory(GuidUtilities.ParseGuid(categoryId));

            // This echoes the categoryId route text exactly as the client sent it, not the parsed
            // Guid.
            return new JsonResult(categoryId);
        }

        /// <summary>
        /// Updates a package category
        /// </summary>
        /// <param name="environmentId">ID of the environment that the package group belongs to</param>
        /// <param name="categoryId">ID of the package group</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/CE7B58AA-71AC-4ADB-8678-6247067E6691/categories/72463712-1044-4A84-B9B2-84687E09884E</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the package group belongs to<p></p>
        /// <c>categoryId</c> - Guid of the package group<p></p>
        /// 
        /// <b>Example Request Body</b>
        /// <code>
        /// {
        ///     "Name": "Adobe",
        /// }
        /// </code>
        /// </remarks>
        [HttpPost("environments/{environmentId}/categories/{categoryId}")]
        public PackageCategoryDto UpdatePackageCategory([FromBody] SavePackageCategoryRequestDto req, string environmentId,
            string categoryId)
        {
            // The repository is resolved per environment from the application-wide data manager
            // container. It is not injected.
            var repo = (Dependencies.ApplicationContext.Current.GetContext<IDataManagerContainer>()).GetById(GuidUtilities.ParseGuid(environmentId)).Repository;
            var category = repo.GetPackageCategory(GuidUtilities.ParseGuid(categoryId));
            // An unknown category id raises ObjectNotFoundException, so nothing is saved and no
            // DTO is built.
            if (category == null)
            {
                throw new Exceptions.ObjectNotFoundException("Package category with specified id " + categoryId + " not found");
            }

            category.Name = req.Name;
            // The category is marked old before Save so the save is treated as an update of the
            // fetched category rather than a new one.
            category.MarkOld();
            category.Save();
            return new PackageCategoryDto {Name = category.Name, Id = category.Id};
        }

        /// <summary>
        /// Creates a new package category
        /// </summary>
        /// <param name="environmentId">ID of the environment that the package group belongs to</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/CE7B58AA-71AC-4ADB-8678-6247067E6691/categories</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the package group belongs to<p></p>
        /// 
        /// <b>Example Request Body</b>
        /// <code>
        /// {
        ///     "Name": "Reference",
        /// }
        /// </code>
        /// </remarks>
        [HttpPut("environments/{environmentId}/categories")]
        public IActionResult AddPackageCategory([FromBody] SavePackageCategoryRequestDto req, string environmentId)
        {
            // The new category is bound to the environment when it is created. Its Id is read
            // after Save for the response.
            var category = AmPackageCategory.NewPackageCategory(GuidUtilities.ParseGuid(environmentId));
            category.Name = req.Name;
            category.Save();
            return new JsonResult(new PackageCategoryDto {Name = category.Name, Id = category.Id});
        }

        /// <summary>
        /// The response is JSON true when the name passes. Otherwise it is a list of message
        /// strings, so clients must check which shape came back.
        /// </summary>
        [HttpPost("environments/{environmentId}/isPackageCategoryNameValid")]
        public IActionResult IsPackageCategoryNameValid(
            [FromBody] ValidatePackageCategoryName req,
            string environmentId
            )
        {
            // A missing or empty CategoryId, or one that parses to Guid.Empty, is replaced by a
            // fresh random Id. Any other value is parsed again and used as the Id.
            var validator = new PackageCategoryNameValidator
            {
                Name = req.Name,

                Id = string.IsNullOrEmpty(req.CategoryId) ? Guid.NewGuid() : GuidUtilities.ParseGuid(req.CategoryId) ==
                    Guid.Empty ? Guid.NewGuid() : GuidUtilities.ParseGuid(req.CategoryId),
            };

            // The validator is given the environment before IsValid runs.
            validator.SetEnvironmentInfo(GuidUtilities.ParseGuid(environmentId));

            if (validator.IsValid())
            {
                return new JsonResult(true);
            }

            var rules = validator.GetBrokenRules();
            var messages = new List<string>();

            // Messages from every broken rule are flattened into one list. A rule with several
            // messages contributes each of them.
            foreach (var item in rules)
            {
                messages.AddRange(item.ValidationResult.ErrorMessages);
            }

            return new JsonResult(messages);
        }
    }
}
