/*
 * Returns a name-uniqueness rule for any entity type, fed with the stored objects of that type
 * from the repository of the environment the rule asks about.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Validation;
using AutomationMachine.Data.BusinessObjects.Validation.Rules;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.XmlPersistor
{
    /// <summary>
    /// The rules that need the data store: a name unique among the objects of its kind in the environment.
    /// </summary>
    public class ComplexValidationContainer : IComplexValidationContainer
    {
        public IValidationRule GetValidationRuleFor<TEntity>(RuleTypes ruleType)
        {
            // The objects are read when the rule calls this function with an environment id, not
            // when the rule is made.
            return new IsNameUniqueRule(environmentId => ObjectsOf(typeof(TEntity), AmRepository.GetDataManagerRepository(environmentId)));
        }

        private static IEnumerable<IBusinessObject> ObjectsOf(Type type, IAMRepository repository)
        {
            if (repository == null)
            {
                // An environment with no repository gives an empty set to compare against.
                return Enumerable.Empty<IBusinessObject>();
            }

            if (type == typeof(AmPackageCategory))
            {
                return repository.GetAllPackageCategories();
            }

            if (type == typeof(AmPackage))
            {
                return repository.GetAllPackages();
            }

            if (type == typeof(AmCollection))
            {
                return repository.GetAllCollections();
            }

            // Any type other than the three above, not only AmLayer, is checked against the
            // layers.
            return repository.GetAllLayers();
        }
    }
}
