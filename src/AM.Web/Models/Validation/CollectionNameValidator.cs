/*
 * Validates a collection name and persists nothing. Two rules target the Name property: one is
 * given the listed symbol characters, and the other is the name-uniqueness rule for collections
 * taken from the shared complex validation container. The environment is supplied through
 * SetEnvironmentInfo, and each data portal operation throws NotSupportedException, so the object
 * serves only as a validator.
 */
using System.Collections.Generic;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
using AutomationMachine.Data.BusinessObjects.Validation;
using AutomationMachine.Data.BusinessObjects.Validation.Rules;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models.Validation
{
    public class CollectionNameValidator : BusinessObject<CollectionNameValidator>
    {
        /// <summary>
        /// Characters handed to InvalidSymbolsRule for Name; this set is wider than the one used
        /// for package and package category names.
        /// </summary>
        private const string InvalidSymbols = "{|}~[\\]^':;<=>?@!\"#$%`()+/,*&";

        protected override List<IValidator> GetCustomRules()
        {
            return new List<IValidator>
            {
                new Validator("Name", new InvalidSymbolsRule(InvalidSymbols)),
                new Validator("Name", ApplicationContext.Current.GetContext<IComplexValidationContainer>().GetValidationRuleFor<AmCollection>(RuleTypes.IsNameUniqueRule)),
            };
        }

        /// <summary>
        /// Wraps the given environment id in an IdObject and stores it as EnvironmentInfo on the
        /// base business object.
        /// </summary>
        public void SetEnvironmentInfo(System.Guid environmentId)
        {
            EnvironmentInfo = new IdObject(environmentId);
        }

        protected override void DeleteInObject(Criteria obj)
        {
            throw new System.NotSupportedException();
        }

        protected override DataPortalResult UpdateInObject(object obj, System.Guid environmentId)
        {
            throw new System.NotSupportedException();
        }

        protected override DataPortalResult FetchInObject(Criteria obj)
        {
            throw new System.NotSupportedException();
        }

        protected override DataPortalResult CreateInObject(object obj, System.Guid environmentId)
        {
            throw new System.NotSupportedException();
        }
    }
}
