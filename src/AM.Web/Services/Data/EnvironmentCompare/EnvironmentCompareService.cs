/*
 * Runs a full environment comparison and also serves one environment's raw data for a comparison
 * made elsewhere. CompareEnvironments builds the source/target pair, gathers its data under the
 * caller's authorization context, optionally validates it, and then appends root nodes to the
 * model. GetDeferredComparisonModel reads the collections, layers, package categories and packages
 * of a single local environment into a transfer object.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AM.Web.Models.Data.EnvironmentCompare.Infrastructure;
using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data.Domain.Models.Lightweight;

namespace AM.Web.Services.Data.EnvironmentCompare
{
	public class EnvironmentCompareService : IEnvironmentCompareService
	{
		private readonly IEnvironmentComparePairFactory _environmentComparePairFactory;

		public EnvironmentCompareService(IEnvironmentComparePairFactory environmentComparePairFactory)
		{
			_environmentComparePairFactory = environmentComparePairFactory;
		}

		public async Task<EnvironmentCompareModel> CompareEnvironments(RemoteEnvironmentCompareRequest environmentCompareRequest, AmAuthorizationContext authorizationContext, bool skipValidation = false)
		{
			var environmentCompareModel = new EnvironmentCompareModel
			{
				SourceEnvironmentKey = environmentCompareRequest.SourceEnvironmentKey,
				TargetEnvironmentKey = environmentCompareRequest.TargetEnvironmentKey
			};

			var environmentComparePair = _environmentComparePairFactory.Create(environmentCompareRequest);
			await environmentComparePair.GatherData(authorizationContext);

			// Passing skipValidation as true bypasses ValidateComparison; otherwise validation
			// runs after the data is gathered and before any root node is built.
			if(!skipValidation)
			{
				environmentComparePair.ValidateComparison();
			}

			// create root objects

			// create collections
			await CreateRootNode(new CollectionRootObjectCreator(environmentComparePair), environmentCompareModel);
			// Each creator is awaited before the next starts, so RootObjects is filled in
			// collection, layer, package order.
			await CreateRootNode(new LayerRootObjectCreator(environmentComparePair), environmentCompareModel);

			await CreateRootNode(new PackageRootObjectCreator(environmentComparePair), environmentCompareModel);

			return environmentCompareModel;
		}

		private static async Task CreateRootNode(IComparisonRootObjectCreator comparisonRootObjectCreator, EnvironmentCompareModel environmentCompareModel)
		{
			environmentCompareModel.RootObjects.Add(await comparisonRootObjectCreator.GetRootObject());
		}

		public async Task<RemoteComparisonDto> GetDeferredComparisonModel(Guid environmentId)
		{
			// An empty Guid is rejected with ArgumentException, and the store's key carries only
			// this Id.
			if(environmentId == Guid.Empty)
			{
				throw new ArgumentException(nameof(environmentId));
			}

			var localCompareDataStore = new LocalEnvironmentCompareDataStore
			{
				EnvironmentKey = new EnvironmentCompareKey
				{
					Id = environmentId
				}
			};

			// The store reads run on a thread-pool thread, and each list is materialized with
			// ToList so the DTO holds finished lists rather than deferred queries.
			return await Task.Run(() =>
			{
				return new RemoteComparisonDto
				{
					Environment = localCompareDataStore.GetEnvironment(),
					Collections = localCompareDataStore.GetCollections().ToList(),
					Layers = localCompareDataStore.GetLayers().ToList(),
					PackageCategories = localCompareDataStore.GetPackageCategories().ToList(),
					Packages = localCompareDataStore.GetPackages().ToList()
				};
			});
		}
	}
}
