/*
 * Returns business items for environments: the list of all environments, or every object of one
 * chosen kind inside a single environment. GetAllObjectsByType checks the environment id through
 * IValidationService and the kind through IsValid. It then dispatches either to the generic
 * per-type query or to the golden-environment query. Both of those helpers call Initialize on the
 * environment service with the id before they read that environment's repository from the
 * container in ApplicationContext.Current. Results are LINQ Select projections, so the mapping to
 * BusinessItem runs only when the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data;
using AutomationMachine.Data.Api;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.BusinessObjects.Validation;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Models.Media;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Web.Services
{
    public class LightweightService : ILightweightService
    {
        private readonly IDataPortalEnvironmentService _dataPortalEnvironmentService;
        private readonly IValidationService _validationService;

        public LightweightService(IDataPortalEnvironmentService dataPortalEnvironmentService, IValidationService validationService)
        {
            _dataPortalEnvironmentService = dataPortalEnvironmentService;
            _validationService = validationService;
        }

        public IEnumerable<IBusinessPlaceholderItem> GetAllObjectsByType(AmObjectType amObjectType, string environmentId)
        {
            // Both checks run before the switch, so a bad id or kind throws ValidationException
            // before any environment is initialized.
            if (!_validationService.ValidateEnvironmentId(environmentId) || !amObjectType.IsValid())
            {
                throw new ValidationException();
            }

            switch (amObjectType)
            {
                case AmObjectType.Package:
                    return GetAllObjectsOfType<AmPackage>(environmentId);
                case AmObjectType.Layer:
                    return GetAllObjectsOfType<AmLayer>(environmentId);
                case AmObjectType.Collection:
                    return GetAllObjectsOfType<AmCollection>(environmentId);
                // Golden environments have no type of their own; they are collections selected by
                // event map, so they take the filtered path instead of GetAllObjectsOfType.
                case AmObjectType.GoldenEnvironment:
                    return GetGoldenImageCollections(environmentId);
                case AmObjectType.Computer:
                    return GetAllObjectsOfType<AmComputer>(environmentId);
                case AmObjectType.UserTargetedLayer:
                    return GetAllObjectsOfType<AmUserTargetedLayer>(environmentId);
                case AmObjectType.MediaInfo:
                    return GetAllObjectsOfType<AmMediaInfo>(environmentId);
                // Reached only if IsValid accepts a value that the switch does not list.
                default:
                    throw new ArgumentOutOfRangeException(nameof(amObjectType), amObjectType, null);
            }
        }

        /// <summary>
        /// Unlike the per-type queries, this neither validates an id nor calls Initialize; it reads
        /// the environments repository directly.
        /// </summary>
        public IEnumerable<IBusinessPlaceholderItem> GetEnvironments()
        {
            return (ApplicationContext.Current.GetContext<IDataManagerContainer>().GetEnvironmentsRepository().GetAllEnvironments().Select(e => e.GetDomainItem().BusinessItem));
        }

        private IEnumerable<IBusinessPlaceholderItem> GetAllObjectsOfType<T>(string environmentId)
        {
            // Initialize is called before GetById looks up the same id; keep this order when
            // changing the lookup.
            _dataPortalEnvironmentService.Initialize(environmentId);

            return ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId.ParseGuid())
                .Repository.GetDomainItemsOfType<T>().Select(m => m.BusinessItem);
        }

        private IEnumerable<IBusinessPlaceholderItem> GetGoldenImageCollections(string environmentId)
        {
            _dataPortalEnvironmentService.Initialize(environmentId);

            var goldenMapId = AmEventMap.GetGoldenImageEventMapId();
            var collections = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId.ParseGuid())
                .Repository.GetAllCollections();

            // Equality against the single golden map id decides membership; collections with any
            // other EventMapId are dropped.
            return (collections.Where(c => c.EventMapId == goldenMapId).Select(c => c.GetDomainItem().BusinessItem));
        }
    }
}
