/*
 * Builds the variable view for a package, a layer or a collection in one environment as a list
 * with one AmVariableOverrideModel per package. Each model holds that package's global and private
 * variables, mapped through AmVariableModel.CreateAmVariableModel. Each method resolves the
 * environment's manager from the data manager container in the current application context and
 * loads its entity from the repository. When the entity is not found, the method returns an empty
 * list. Only the collection method fills the overridden variables, from the collection's own
 * overrides per package. Layer and collection results are ordered by package name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Web.Models.Variables;
using AM.Web.Models.Variables.Filters;
using AM.Web.Models.Variables.Overrides;

using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AM.Web.Models.Utilities;
using AM.Web.Models.Imaging;

namespace AM.Web.Services.Data.EnvironmentCompare
{
    public class VariableProviderService : IVariableProviderService
    {
        /// <summary>
        /// Gets the package's global and private variables for the selected environment and packageId
        /// </summary>
        /// <param name="environmentId">The selected environment</param>
        /// <param name="packageId">The selected package</param>
        /// <returns>A list of global and private variables for the selected package</returns>
        public List<AmVariableOverrideModel> GetPackageVariables(Guid environmentId,
                                                                 Guid packageId)
        {
            IDataManagerContainer container =
                ApplicationContext.Current.GetContext<IDataManagerContainer>();

            IEnvironmentManager environmentService = container.GetById(environmentId);
            // Null when the id is unknown in that environment, which the check below turns into an
            // empty result.
            AmPackage package = environmentService.Repository.GetPackage(packageId);

            if (package == null)
            {
                return new List<AmVariableOverrideModel>();
            }

            var variables = new List<AmVariableOverrideModel>();

            // These empty lists keep OverridenVariableModels non-null, since a lone package has no
            // overrides; the global and private lists are replaced right after.
            var variableModel = new AmVariableOverrideModel
            {
                PackageName = package.Name,
                GlobalVariableModels = new List<AmVariableModel>(),
                OverridenVariableModels = new List<AmVariableModel>(),
                PrivateVariableModels = new List<AmVariableModel>()
            };

            // Each variable becomes a view model through the shared factory, in the order the
            // package lists them.
            variableModel.GlobalVariableModels =
                package.GlobalVariables.Select(AmVariableModel.CreateAmVariableModel).ToList();
            variableModel.PrivateVariableModels =
                package.PrivateVariables.Select(AmVariableModel.CreateAmVariableModel).ToList();

            // The result holds exactly one entry, so callers can treat package, layer and
            // collection results alike.
            variables.Add(variableModel);

            return variables;
        }

        /// <summary>
        /// Gets the global and private variables of the layer's packages for the selected environment and layerId
        /// </summary>
        /// <param name="environmentId">The selected environment</param>
        /// <param name="layerId">The selected layer</param>
        /// <returns>A list of global and private variables for the selected layer</returns>
        public List<AmVariableOverrideModel> GetLayerVariables(Guid environmentId,
                                                               Guid layerId)
        {
            IDataManagerContainer container =
                ApplicationContext.Current.GetContext<IDataManagerContainer>();

            IEnvironmentManager environmentService = container.GetById(environmentId);
            // Null when the id is unknown in that environment, handled just below.
            AmLayer layer = environmentService.Repository.GetLayer(layerId);

            if (layer == null)
            {
                return new List<AmVariableOverrideModel>();
            }

            // Sorting here fixes the order of the returned models, one per package of the layer; a
            // layer without packages yields an empty list.
            List<AmPackage> packages =
                layer.LayerPackages.Select(p => p.Package)
                     .OrderBy(x => x.Name)
                     .ToList();

            var variables = new List<AmVariableOverrideModel>();

            foreach (AmPackage package in packages)
            {
                // As for a single package, the overridden list stays empty, because a layer sets
                // no overrides.
                var variableModel = new AmVariableOverrideModel
                {
                    PackageName = package.Name,
                    GlobalVariableModels = new List<AmVariableModel>(),
                    OverridenVariableModels = new List<AmVariableModel>(),
                    PrivateVariableModels = new List<AmVariableModel>()
                };

                variableModel.GlobalVariableModels =
                    package.GlobalVariables.Select(AmVariableModel.CreateAmVariableModel).ToList();
                variableModel.PrivateVariableModels =
                    package.PrivateVariables.Select(AmVariableModel.CreateAmVariableModel).ToList();

                variables.Add(variableModel);
            }

            return variables;
        }

        /// <summary>
        /// Gets the global, private and overriden variables of the collection's packages for the selected environment and collectionId
        /// </summary>
        /// <param name="environmentId">The selected environment</param>
        /// <param name="collectionId">The selected collection</param>
        /// <returns>A list of global, private and overriden variables for the selected collection</returns>
        public List<AmVariableOverrideModel> GetCollectionVariables(Guid environmentId,
                                                                    Guid collectionId)
        {
            IDataManagerContainer container =
                ApplicationContext.Current.GetContext<IDataManagerContainer>();

            IEnvironmentManager environmentService = container.GetById(environmentId);

            // The collection is found by scanning every collection of the environment for the id.
            AmCollection collection =
                environmentService.Repository.GetAllCollections()
                                  .FirstOrDefault(c => c.Id == collectionId);

            if (collection == null)
            {
                return new List<AmVariableOverrideModel>();
            }

            // Each package returned here gets one model, so an empty result gives an empty list.
            List<AmPackage> packages = collection.GetPackagesWithVariables();

            var variables = new List<AmVariableOverrideModel>();

            foreach (AmPackage package in packages)
            {
                var variableModel = new AmVariableOverrideModel
                {
                    PackageName = package.Name,
                    GlobalVariableModels = new List<AmVariableModel>(),
                    OverridenVariableModels = new List<AmVariableModel>(),
                    PrivateVariableModels = new List<AmVariableModel>()
                };

                variableModel.GlobalVariableModels =
                    package.GlobalVariables.Select(AmVariableModel.CreateAmVariableModel).ToList();
                variableModel.PrivateVariableModels =
                    package.PrivateVariables.Select(AmVariableModel.CreateAmVariableModel).ToList();


                // Keeps only overrides whose parent is this collection and whose OriginId is this
                // package, so each model shows just the values this collection sets for that
                // package. Example: overrides with origins P1, P1 and P2 give two entries in P1's
                // model and one in P2's.
                List<AmOverriddenVariable> overriddenVariables =
                    collection.OverriddenVariables.Where(x => x.Parent.Id == collectionId && x.OriginId == package.Id)
                              .ToList();

                variableModel.OverridenVariableModels =
                    overriddenVariables.Select((variable) =>
                                             {
                                                 // The type is resolved once per override and reused
                                                 // for the variable and every one of its filters, so
                                                 // filters always share their variable's type.
                                                 AmVariableType type =
                                                     AmVariableTypeResolver
                                                        .GetAmVariableType(variable.Type);
                                                 // Ids become strings for the model, while each
                                                 // filter keeps its own id, expression, priority and
                                                 // value.
                                                 return new AmVariableModel
                                                 {
                                                     FriendlyName = variable.FriendlyName,
                                                     Value = variable.Value,
                                                     Id = variable.Id.ToString(),
                                                     Description = variable.Description,
                                                     Type = type,
                                                     OriginId =
                                                         variable.OriginId.ToString(),
                                                     Filters =
                                                         variable.VariableFilters.Select(
                                                                     (f) => new AmVariableFilterModel
                                                                     {
                                                                         Id = f.Id,
                                                                         FilterExpression =
                                                                             f
                                                                                .FilterExpression,
                                                                         Priority =
                                                                             f.Priority,
                                                                         Type = type,
                                                                         Value = f.Value
                                                                     }).ToList()
                                                 };
                                             }).ToList();

                variables.Add(variableModel);

                // The list is re-sorted after every add, so the result ends ordered by package
                // name; OrderBy is stable, so packages with equal names keep the order they were
                // added in.
                variables =
                    variables.OrderBy(x => x.PackageName)
                             .ToList();
            }

            // Empty when the collection yields no packages.
            return variables;
        }
    }
}
