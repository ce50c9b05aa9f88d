/*
 * Applies edited variable values, filters and private/global scope from a merge request to
 * packages, layers or collections, all in one environment's repository. The constructor resolves
 * that repository and sorts the request's variables into three lists. MergeVariables(Guid) then
 * branches on the request's object type. A collection updates each of its layers and then its own
 * packages, and a layer updates each of its packages. Each package is loaded, merged, has matching
 * collection overrides flagged global, and is saved. A collection then prunes and rewrites its own
 * overrides and is saved last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Models.Imaging;
using AM.Web.Models.Utilities;
using AM.Web.Models.Variables;
using AM.Web.Models.Variables.Overrides;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using Newtonsoft.Json.Linq;
using Serilog;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    public class VariableMerger
    {
        /// <summary>
        /// Every load and save goes through this repository, which belongs to the environment named
        /// in the request.
        /// </summary>
        private readonly IAMRepository _environmentRepository;

        /// <summary>
        /// These lists are filled once in the constructor and only read afterwards.
        /// </summary>
        private List<AmVariableModel> _modifiedPackagePrivateVariables;
        private List<AmVariableModel> _modifiedPackageGlobalVariables;
        private List<AmVariableModel> _modifiedCollectionVariables;

        private ObjectType ObjectType { get; set; }
        private Guid EnvironmentId { get; set; }

        public VariableMerger(MergeVariablesRequest mergeVariablesRequest)
        {
            _environmentRepository = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(mergeVariablesRequest.EnvironmentKey.Id).Repository;
            // A null list becomes empty, so the later Where and FirstOrDefault calls never see
            // null. A variable whose scope is neither Private nor Global lands in neither list and
            // is ignored.
            List<AmVariableModel> modifiedPackageVariables = mergeVariablesRequest.ModifiedPackageVariables ?? new List<AmVariableModel>();
            _modifiedPackagePrivateVariables = modifiedPackageVariables
                .Where(v => v.VariableScope == VariableScope.Private).ToList();
            _modifiedPackageGlobalVariables = modifiedPackageVariables
                .Where(v => v.VariableScope == VariableScope.Global).ToList();
            _modifiedCollectionVariables = mergeVariablesRequest.CollectionLevelVariableOverrides ?? new List<AmVariableModel>();

            ObjectType = mergeVariablesRequest.ObjectType;
            EnvironmentId = mergeVariablesRequest.EnvironmentKey.Id;
        }

        /// <summary>
        /// Any object type other than Package, Layer or Collection does nothing.
        /// </summary>
        public void MergeVariables(Guid id)
        {
            if (ObjectType == ObjectType.Package)
            {
                UpdateInPackage(id);
            }
            else if (ObjectType == ObjectType.Layer)
            {
                UpdateInLayer(id);
            }
            else if (ObjectType == ObjectType.Collection)
            {
                UpdateInCollection(id);
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so a failing package is not saved but the layer
        /// or collection loop goes on with the next one.
        /// </summary>
        private void UpdateInPackage(Guid id)
        {
            try
            {
                AmPackage package = _environmentRepository.GetPackage(id);
                
                // The merge runs before GlobalizeVariables, so scope flags set from collection
                // overrides are applied after any scope changes from the package lists.
                MergeVariables(package);
                
                GlobalizeVariables(package);

                _environmentRepository.UpdatePackage(package, false);
            }
            catch(Exception exception)
            {
                Log.Error(exception, $"Updating of the package {id} failed");
            }
        }

        /// <summary>
        /// Guid.Parse throws on a malformed OriginId, and inside UpdateInPackage that ends up in
        /// the catch.
        /// </summary>
        private AmVariable MapVariable(AmVariableModel variable, IParent parent, Guid envId)
        {
            var newVariable = AmVariable.NewAmVariable(envId);
            newVariable.Value = CastVariableValue(variable.Value, variable.Type);
            newVariable.Type = TypeFromAmVariableTypeResolver.GetType(variable.Type);
            newVariable.FriendlyName = variable.FriendlyName;
            newVariable.Name = variable.Name;
            newVariable.Description = variable.Description;
            newVariable.OriginId = Guid.Parse(variable.OriginId);
            newVariable.Id = variable.Id.ParseGuid();
            return newVariable;
        }

        /// <summary>
        /// When the input is null, a value type gets its default and a reference type gets null, so
        /// an int variable with a null value becomes 0. A JObject is deserialized into the target
        /// type. Any other value is returned as it is, with no conversion.
        /// </summary>
        private object CastVariableValue(object variableValue, Type type)
        {
            object value = type.IsValueType ? Activator.CreateInstance(type) : null;

            if (variableValue != null)
            {
                if (variableValue is JObject obj) value = obj.ToObject(type);
                else value = variableValue;
            }

            return value;
        }

        private object CastVariableValue(object variableValue, AmVariableType variableType)
        {
            return CastVariableValue(variableValue, TypeFromAmVariableTypeResolver.GetType(variableType));
        }

        /// <summary>
        /// All existing filters are removed first. The removal iterates a ToList copy, so it does
        /// not enumerate the collection it is changing. Filter values are cast to the variable's
        /// current Type, and a filter with an empty Id gets a new Guid.
        /// </summary>
        private void MapVariableFilters(AmVariableModel model, IAmVariable variable)
        {
            variable.VariableFilters.ToList().ForEach(vf => variable.VariableFilters.Remove(vf));
            var filters = model.Filters.Select(mf => new AmVariableFilter((IParent)variable, mf.FilterExpression, CastVariableValue(mf.Value, variable.Type), mf.Priority) {Id = mf.Id == Guid.Empty ? Guid.NewGuid() : mf.Id}).ToList();
            filters.ForEach(f => variable.VariableFilters.Add(f));
        }

        /// <summary>
        /// Only variables whose OriginId equals this package's id and whose type is defined are
        /// merged into it.
        /// </summary>
        private void MergeVariables(AmPackage package)
        {
            //merge-update package's private variables
            foreach (var variable in _modifiedPackagePrivateVariables
                                              .Where(v => Guid.Parse(v.OriginId) == package.Id && v.Type != AmVariableType.Undefined))
            {
                // Both lists are searched, so a variable that changed scope is still found and
                // updated in place instead of being added twice.
                var packageVariable =
                    package.PrivateVariables.Union(package.GlobalVariables).FirstOrDefault(v => v.Id == Guid.Parse(variable.Id));

                if (packageVariable != null)
                {
                    packageVariable.Value = CastVariableValue(variable.Value, variable.Type);
                    MapVariableFilters(variable, packageVariable);
                    // This sets the flag to match the requested scope and removes any entry with
                    // the same id from the opposite list.
                    ChangeGlobality(package, variable, packageVariable);
                }
                else
                {
                    var newVariable = MapVariable(variable, package, package.EnvironmentInfo.Id);
                    package.PrivateVariables.Add(newVariable);
                    // The filters are mapped after the variable is added, so they are built
                    // against the instance the package now holds.
                    MapVariableFilters(variable, newVariable);
                }
            }
            //merge-update package's global variables
            foreach (var variable in _modifiedPackageGlobalVariables
                                              .Where(v => Guid.Parse(v.OriginId) == package.Id && v.Type != AmVariableType.Undefined))
            {
                var packageVariable =
                    package.GlobalVariables.Union(package.PrivateVariables).FirstOrDefault(v => v.Id == Guid.Parse(variable.Id));

                if (packageVariable != null)
                {
                    packageVariable.Value = CastVariableValue(variable.Value, variable.Type);
                    MapVariableFilters(variable, packageVariable);
                    ChangeGlobality(package, variable, packageVariable);
                }
                else
                {
                    var newVariable = MapVariable(variable, package, package.EnvironmentInfo.Id);
                    // The new variable is flagged global, and any private entry with the same id
                    // is removed before it is added to GlobalVariables.
                    newVariable = ChangeGlobality(package, variable, newVariable);                   
                    package.GlobalVariables.Add(newVariable);
                    MapVariableFilters(variable, newVariable);
                }
            }
        }

        /// <summary>
        /// The method returns the same instance it was given, so the caller can reassign it inline.
        /// </summary>
        private AmVariable ChangeGlobality(AmPackage package, AmVariableModel variable, AmVariable newVariable)
        {
            if (variable.VariableScope == VariableScope.Global)
            {
                newVariable.ChangeGlobality(true);
                var packageVariable = package.PrivateVariables.FirstOrDefault(v => v.Id == Guid.Parse(variable.Id));

                if (packageVariable != null)
                    package.PrivateVariables.Remove(packageVariable);
            }
            else
            {
                newVariable.ChangeGlobality(false);
                var packageVariable = package.GlobalVariables.FirstOrDefault(v => v.Id == Guid.Parse(variable.Id));
                if (packageVariable != null)
                    package.GlobalVariables.Remove(packageVariable);
            }

            return newVariable;
        }

        /// <summary>
        /// A collection override whose id matches a private package variable only gets its global
        /// flag set. The variable stays in PrivateVariables.
        /// </summary>
        private void GlobalizeVariables(AmPackage package)
        {
            foreach (var variable in _modifiedCollectionVariables.Where(v => v.Type != AmVariableType.Undefined))
            {
                var packageVariable = package.PrivateVariables.FirstOrDefault(v => v.Id == Guid.Parse(variable.Id));

                packageVariable?.ChangeGlobality(true);
            }
        }

        /// <summary>
        /// The layer is saved even when it has no packages. Errors from GetLayer or UpdateLayer are
        /// not caught here.
        /// </summary>
        private void UpdateInLayer(Guid id)
        {
            var layer = _environmentRepository.GetLayer(id);
            var packages = layer.LayerPackages.Select(lp => lp.Package).ToList();
            if (packages.Any())
            {
                foreach (var package in packages)
                    UpdateInPackage(package.Id);
            }

            _environmentRepository.UpdateLayer(layer, false);
        }

        /// <summary>
        /// Layers are processed before the collection's own packages. A package reached through
        /// several layers, or also linked directly, is merged and saved once per occurrence.
        /// </summary>
        private void UpdateInCollection(Guid id)
        {
            var collection = _environmentRepository.GetCollection(id);
            var layers = collection.CollectionLayers.Select(cl => cl.Layer).ToList();

            if (layers.Any())
            {
                foreach (var layer in layers)
                    UpdateInLayer(layer.Id);
            }
            var packages = collection.CollectionPackages.Select(cp => cp.Package).ToList();
            if (packages.Any())
            {
                foreach (var package in packages)
                    UpdateInPackage(package.Id);
            }

            // A ToList snapshot is iterated so that removing inside the loop is allowed. An
            // override is dropped when its id matches a defined package-global change but no
            // defined collection override. For example, if variable X changed as a package global
            // and X has no collection override in the request, the collection's existing override
            // of X is removed.
            foreach(var variable in collection.OverriddenVariables.ToList())
            {
                if (_modifiedCollectionVariables.FirstOrDefault(v => Guid.Parse(v.Id) == variable.Id && v.Type != AmVariableType.Undefined) == null
                    && _modifiedPackageGlobalVariables.FirstOrDefault(v => Guid.Parse(v.Id) == variable.Id && v.Type != AmVariableType.Undefined) != null)
                { 
                    collection.OverriddenVariables.Remove(variable);
                }
            }

            // Each defined collection override is either created or has its value and filters
            // replaced.
            foreach (var variable in _modifiedCollectionVariables.Where(v => v.Type != AmVariableType.Undefined))
            {
                var collectionVariable = collection.OverriddenVariables.FirstOrDefault(v => v.Id == Guid.Parse(variable.Id));

                if (collectionVariable == null)
                {
                    // A new override is built the same way as a package variable and then wrapped
                    // by OverrideVariable. Its filters are mapped before it is added to the
                    // collection.
                    collectionVariable = AmOverriddenVariable.OverrideVariable(MapVariable(variable, collection, collection.EnvironmentInfo.Id));
                    MapVariableFilters(variable, collectionVariable);
                    collection.OverriddenVariables.Add(collectionVariable);
                }
                else
                {
                    collectionVariable.Value = CastVariableValue(variable.Value, variable.Type);
                    MapVariableFilters(variable, collectionVariable);
                }
            }
            
            // The collection is saved once, after all of its layers and packages have been saved
            // on their own.
            _environmentRepository.UpdateCollection(collection);
        }
    }
}
