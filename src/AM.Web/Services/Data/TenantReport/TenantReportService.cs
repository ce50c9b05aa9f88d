/*
 * Builds a tenant dashboard report by comparing the environments of the tenant's DTAP chain stage
 * by stage and listing the objects that differ. Environments are grouped by type, and each group
 * is compared with the first environment of the next group through the environment compare
 * service. Every compare tree is walked into one shared MetadataAccumulationHelper. That helper
 * holds missing-object counts, which are reset after each group, and the differing objects, which
 * GetTenantObjectModels reads afterwards, so the comparison loop must finish before the object
 * table is built.
 */
using AM.Data.Manager.Changes.Models;
using AM.Data.Manager.Changes.Status;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Models.Data.EnvironmentCompare.Utilities;
using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Services.Data.ChangeManagement;
using AM.Web.Services.Data.EnvironmentCompare;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Models.Lightweight;
using ItemType = AM.Data.Manager.Changes.Models.ItemType;

namespace AM.Web.Services.Data.TenantReport
{
    /// <summary>
    /// Implementation of <see cref="ITenantReportService"/>
    /// </summary>
    public class TenantReportService : ITenantReportService
    {
        private readonly IEnvironmentCompareService _environmentCompareService;
        private readonly IItemStatusReader _itemStatusReader;
        private readonly IItemStatusManager _itemStatusManager;
        private readonly IDataManagerContainer _dataManagerContainer;
        private readonly IAmDtapRepository _environmentRepository;

        /// <summary>
        /// Month/day/year with 24-hour time, formatted with the invariant culture so the text does
        /// not depend on the server locale.
        /// </summary>
        private const string DateTimeFormat = "MM/dd/yyyy HH:mm:ss";

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="environmentCompareService"></param>
        /// <param name="itemStatusReader"></param>
        /// <param name="itemStatusManager"></param>
        public TenantReportService(IEnvironmentCompareService environmentCompareService, IItemStatusReader itemStatusReader, IItemStatusManager itemStatusManager)
        {
            _environmentCompareService = environmentCompareService;
            _itemStatusReader = itemStatusReader;
            _itemStatusManager = itemStatusManager;

            // These are taken from the application context when the service is constructed, so
            // that context must be ready by then.
            _dataManagerContainer = ApplicationContext.Current.GetContext<IDataManagerContainer>();
            _environmentRepository = _dataManagerContainer.GetEnvironmentsRepository();
        }

        /// <inheritdoc/>
        public async Task<TenantEnvironmentsReport> GetTenantEnvironmentsReport(Guid tenantId)
        {
            // Development and Test may hold several environments each, while Acceptance and
            // Production keep only the last environment of their type found in the chain.
            List<AmEnvironment> dev = new List<AmEnvironment>();
            List<AmEnvironment> test = new List<AmEnvironment>();
            GetEnvironmentsFromTenant(tenantId, dev, test, out AmEnvironment acceptance, out AmEnvironment prod);

            // Empty or missing stages are skipped, so each group has at least one element and [0]
            // is always valid, but a group's position does not fix its type. Example: Dev [D1,
            // D2], Test [T1], no Acceptance and Production P give [[D1, D2], [T1], [P]].
            List<List<AmEnvironment>> allEnvironments = new List<List<AmEnvironment>>();
            AddToEnvironmentList(allEnvironments, dev);
            AddToEnvironmentList(allEnvironments, test);
            AddToEnvironmentList(allEnvironments, acceptance);
            AddToEnvironmentList(allEnvironments, prod);

            List<EnvironmentsComparisonMetadata> comparisons = new List<EnvironmentsComparisonMetadata> {};
            MetadataAccumulationHelper accumulationObject = new MetadataAccumulationHelper();

            for (var i = 0; i < allEnvironments.Count; i++)
            {
                accumulationObject.SourceEnvironmentName = allEnvironments[i][0].Name;
                EnvironmentsComparisonMetadata comparisonMetadata;
                // The last group, whatever its type, is compared with its own first environment.
                // In the example, i = 0 compares D1 and D2 each with T1, i = 1 compares T1 with P,
                // and i = 2 compares P with P.
                if (i == allEnvironments.Count - 1) // last - PROD
                {
                    comparisonMetadata = GetComparisonMetadataBetweenEnvironments(allEnvironments[i][0].Type, allEnvironments[i][0], allEnvironments[i][0], accumulationObject);
                }
                else
                {
                    // Development and Test pass the whole group to the list overload, so the
                    // counts of all their environments are summed. Other types pass only their
                    // first environment.
                    comparisonMetadata = allEnvironments[i][0].Type == EnvironmentType.Development
                        ? GetComparisonMetadataBetweenEnvironments(EnvironmentType.Development, allEnvironments[i], allEnvironments[i + 1][0], accumulationObject)
                        : allEnvironments[i][0].Type == EnvironmentType.Test
                            ? GetComparisonMetadataBetweenEnvironments(EnvironmentType.Test, allEnvironments[i], allEnvironments[i + 1][0], accumulationObject)
                            : GetComparisonMetadataBetweenEnvironments(allEnvironments[i][0].Type, allEnvironments[i][0], allEnvironments[i + 1][0], accumulationObject);
                }

                comparisons.Add(comparisonMetadata);
                // Only the missing-object counts are cleared between groups. The differing objects
                // keep building up across all groups for GetTenantObjectModels.
                accumulationObject.ResetMissingObjects();
            }

            return new TenantEnvironmentsReport
            {
                EnvironmentChainModel = new EnvironmentChainModel
                {
                    Development = GetMetadataForEnvironmentType(EnvironmentType.Development, comparisons),
                    Test = GetMetadataForEnvironmentType(EnvironmentType.Test, comparisons),
                    Acceptance = GetMetadataForEnvironmentType(EnvironmentType.Acceptance, comparisons),
                    Production = GetMetadataForEnvironmentType(EnvironmentType.Production, comparisons)
                },
                TableModel = new DashboardTableModel { TableElements = await GetTenantObjectModels(tenantId, accumulationObject) }
            };
        }

        /// <summary>
        /// A type with no comparison gets a placeholder flagged EnvironmentIsMissing.
        /// </summary>
        private static EnvironmentsComparisonMetadata GetMetadataForEnvironmentType(EnvironmentType type, IEnumerable<EnvironmentsComparisonMetadata> comparisons)
        {
            return comparisons.FirstOrDefault(c => c.Type == type) ??
                           new EnvironmentsComparisonMetadata {Type = type, EnvironmentIsMissing = true};
        }

        /// <summary>
        /// Compares each source in a group with the same target and sums the difference and total
        /// counts. ObjectsMissing is not summed; it is read once from the helper after all sources
        /// have run, so it reflects what the helper gathered since the last reset.
        /// </summary>
        private EnvironmentsComparisonMetadata GetComparisonMetadataBetweenEnvironments(EnvironmentType sourceEnviornmentType, IEnumerable<AmEnvironment> sourceEnvironments, IIdObject targetEnvironment, MetadataAccumulationHelper accumulationObject)
        {
            EnvironmentsComparisonMetadata result = new EnvironmentsComparisonMetadata
            {
                Type = sourceEnviornmentType
            };

            foreach (AmEnvironment environment in sourceEnvironments)
            {
                EnvironmentsComparisonMetadata environmentMetadata = GetComparisonMetadataBetweenEnvironments(sourceEnviornmentType, environment, targetEnvironment, accumulationObject);
                result.DifferencesCount += environmentMetadata.DifferencesCount;
                result.TotalItemsCount += environmentMetadata.TotalItemsCount;
            }

            result.ObjectsMissing = accumulationObject.GetNumberOfMissingObjects();

            return result;
        }

        /// <summary>
        /// A null source or target returns the zeroed result without touching the helper.
        /// </summary>
        private EnvironmentsComparisonMetadata GetComparisonMetadataBetweenEnvironments(EnvironmentType sourceEnvironmentType, IBusinessObject sourceEnvironment, IIdObject targetEnvironment, MetadataAccumulationHelper accumulationObject)
        {
            EnvironmentsComparisonMetadata result = new EnvironmentsComparisonMetadata
            {
                Type = sourceEnvironmentType,
                DifferencesCount = 0,
                ObjectsMissing = 0,
                TotalItemsCount = 0,
            };

            if (sourceEnvironment == null || targetEnvironment == null)
            {
                return result;
            }

            accumulationObject.SourceEnvironmentName = sourceEnvironment.Name;
            // The nested initializers set Id on the key objects the request already holds rather
            // than creating new keys, so they rely on the request's constructor to create both
            // keys.
            var compareRequest = new RemoteEnvironmentCompareRequest()
            {
                SourceEnvironmentKey =
                {
                    Id = sourceEnvironment.Id
                },
                TargetEnvironmentKey =
                {
                    Id = targetEnvironment.Id
                }
            };

            // The task is blocked on with Result, with a default authorization context. A failure
            // surfaces as an AggregateException and ends the whole report.
            var compareResult = _environmentCompareService.CompareEnvironments(compareRequest, default(AmAuthorizationContext), true).Result;
            CalculateCompareMetadata(compareResult, result, accumulationObject);

            result.ObjectsMissing = accumulationObject.GetNumberOfMissingObjects();

            return result;
        }

        /// <summary>
        /// Every node in the tree is attributed to the source environment id taken from the compare
        /// model.
        /// </summary>
        private static void CalculateCompareMetadata(EnvironmentCompareModel compareModel, EnvironmentsComparisonMetadata environmentsComparisonMetadata, MetadataAccumulationHelper accumulationObject)
        {
            foreach (RootObject rootObject in compareModel.RootObjects)
            {
                CalculateCompareMetadataRecursively(compareModel.SourceEnvironmentKey.Id, rootObject.CompareObjects, environmentsComparisonMetadata, accumulationObject);
            }
        }

        /// <summary>
        /// Depth first and pre-order: each node goes to the helper before its children. A null or
        /// empty child collection ends that branch.
        /// </summary>
        private static void CalculateCompareMetadataRecursively(Guid environmentId, IReadOnlyCollection<CompareObject> compareObjects, EnvironmentsComparisonMetadata environmentsComparisonMetadata, MetadataAccumulationHelper accumulationObject)
        {
            if (compareObjects == null || compareObjects.Count == 0)
            {
                return;
            }

            foreach (CompareObject compareObject in compareObjects)
            {
                accumulationObject.AccumulateComparisonMetadata(environmentId, compareObject, environmentsComparisonMetadata);
                CalculateCompareMetadataRecursively(environmentId, compareObject.CompareObjects, environmentsComparisonMetadata, accumulationObject);
            }
        }

        /// <summary>
        /// Acceptance and Production start as null and stay null when the chain has none. A type
        /// outside the four throws ArgumentOutOfRangeException and aborts the report.
        /// </summary>
        private void GetEnvironmentsFromTenant(Guid tenantId, ICollection<AmEnvironment> dev, ICollection<AmEnvironment> test, out AmEnvironment acceptance, out AmEnvironment prod)
        {
            acceptance = null;
            prod = null;

            AmDtapChain chain = _environmentRepository.GetDtapChain(tenantId);
            foreach (AmEnvironment environment in chain.Environments)
            {
                switch (environment.Type)
                {
                    case EnvironmentType.Development:
                        dev.Add(environment);
                        break;
                    case EnvironmentType.Test:
                        test.Add(environment);
                        break;
                    case EnvironmentType.Acceptance:
                        acceptance = environment;
                        break;
                    case EnvironmentType.Production:
                        prod = environment;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }


        private static void AddToEnvironmentList(ICollection<List<AmEnvironment>> environments, AmEnvironment environmentToAdd)
        {
            if (environmentToAdd != null)
            {
                environments.Add(new List<AmEnvironment> { environmentToAdd });
            }
        }

        /// <summary>
        /// The caller's list itself is added, not a copy.
        /// </summary>
        private static void AddToEnvironmentList(ICollection<List<AmEnvironment>> environments, List<AmEnvironment> environmentsToAdd)
        {
            if (environmentsToAdd.Count > 0)
            {
                environments.Add(environmentsToAdd);
            }
        }

        /// <summary>
        /// The chain is read again from the repository. An object is kept only if the helper
        /// recorded its id together with this environment's id.
        /// </summary>
        private async Task<List<TenantObjectModel>> GetTenantObjectModels(Guid tenantId, MetadataAccumulationHelper accumulationHelper)
        {
            AmDtapChain chain = _environmentRepository.GetDtapChain(tenantId);
            var tenantObjects = new List<TenantObjectModel>();
            foreach (AmEnvironment environment in chain.Environments)
            {
                List<TenantDashboardObject> environmentObjects = _dataManagerContainer
                    .GetById(environment.Id)
                    .Repository
                    .GetEnvironmentObjects()
                    .Where(o => accumulationHelper.DifferentObjectsEnvironmentwise.Any(d => d.Id == o.Id && d.EnvironmentId == environment.Id))
                    .ToList();

                // Each kept object's stored status is read and then deleted before any model is
                // built.
                foreach (TenantDashboardObject environmentObject in environmentObjects)
                {
                    ItemChange itemChange = await _itemStatusReader.ReadStatus(environmentObject.Id, ConvertToItemType(environmentObject.ObjectType), environmentObject.Version.ToString(), environment.Id);
                    _itemStatusManager.DeleteStatus(itemChange);
                }

                // Select is lazy and AddRange enumerates it. Each task is blocked on with Result
                // before the next one is created, so objects are handled one at a time, and their
                // status reads run after all the deletions above.
                IEnumerable<TenantObjectModel> models = environmentObjects
                    .Select(async o =>
                    {
                        // A LastChange of DateTime.MinValue is shown as an empty string rather
                        // than formatted.
                        var model = new TenantObjectModel
                        {
                            Id = o.Id,
                            Name = o.Name,
                            Type = o.ObjectType,
                            Author = o.Author,
                            Version = o.Version.ToString(),
                            Change = accumulationHelper.GetChangeType(o.Name, o.Version.ToString(), environment.Name),
                            LastChange = o.LastChange == DateTime.MinValue ? string.Empty : o.LastChange.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                            EnvironmentId = environment.Id
                        };

                        var status = await _itemStatusReader.ReadStatus(o.Id, ConvertToItemType(o.ObjectType), o.Version.ToString(), environment.Id);
                        model.Status = status.Status;

                        return model;
                    })
                    .Select(t => t.Result);

                tenantObjects.AddRange(models);
            }

            return tenantObjects;
        }

        /// <summary>
        /// Only an exact, case-sensitive match is accepted. Any other value throws and aborts the
        /// report from inside GetTenantObjectModels.
        /// </summary>
        private ItemType ConvertToItemType(string objectType)
        {
            switch (objectType)
            {
                case "Package":
                    return ItemType.Package;
                case "Layer":
                    return ItemType.Layer;
                case "Collection":
                    return ItemType.Collection;
                default:
                    throw new Exception($"Unsupported item type: {objectType}");
            }
        }
    }
}
