using System.Collections.Generic;
using BraviDor.Data.BusinessObjects;
using BraviDor.Data.BusinessObjects.Dependencies;
using BraviDor.Data.BusinessObjects.Server.ServiceContracts;
using BraviDor.Data.BusinessObjects.Validation;
using BraviDor.Data.BusinessObjects.Validation.Rules;
using BraviDor.Data.Domain.Models;

namespace AM.Web.Models.Validation
{
    public class PackageCategoryNameValidator : BusinessObject<PackageCategoryNameValidator>
    {
        private const string InvalidSymbols = "/\\[]:;|=+*?<>@\"";

        protected override List<IValidator> GetCustomRules()
        {
            return new List<IValidator>
            {
                new Validator("Name", new InvalidSymbolsRule(InvalidSymbols)),
                new Validator("Name", ApplicationContext.Current.GetContext<IComplexValidationContainer>().GetValidationRuleFor<AmPackageCategory>(RuleTypes.IsNameUniqueRule)),
            };
        }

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
