/*
 * Serves three POST endpoints that return one merged list of variables for a package, layer or
 * collection being moved between two environments. Each endpoint first loads the source
 * environment's variables into a map keyed by variable Id and OriginId through AddToMap. It then
 * loads the target's variables, locally through the variable provider or from the configured
 * remote server over TokenHttpClient, and folds them in through MergeWithTargetPreference. Only
 * local-to-remote, remote-to-local and local-to-local moves are handled; any other pairing returns
 * an empty list. For layers and collections, FixEntityPackageVariables runs before the merge and,
 * when the target list is empty, fills it from per-package results of GetPackageVariables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Tasks;
using AM.Web.Filters;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Models.Data.Layers;
using AM.Web.Models.Packages;
using AM.Web.Models.Variables;
using AM.Web.Models.Variables.Overrides;
using AM.Web.Services.Configuration;
using AM.Web.Services.Data;
using AM.Web.Services.Data.Collections;
using AM.Web.Services.Data.Layers;
using AM.Web.Services.Data.EnvironmentCompare;
using AM.Web.Utilities;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using AM.Web.Utilities.Startup.Authorization;
using AM.Data.Manager.Changes.Models;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.PartialObjects;
    
namespace AM.Web.Controllers.Api.Environments
{
	/// <summary>
	/// Every action requires an authenticated user, and the caller's authorization context is
	/// passed to TokenHttpClient for each remote call.
	/// </summary>
	[Authorize]
	[Route("api/variables")]
	public class EnvironmentVariablesApiController : Controller
	{
		/// <summary>
		/// The variable provider serves local environments, while the server configuration service
		/// resolves the remote server whose Url prefixes every remote request.
		/// </summary>
		private readonly IAmServerConfigurationService _remoteServerConfigurationService;
		private readonly IVariableProviderService _variableOverrideService;
		private readonly ICollectionsManagementService _collectionManagementService;
		private readonly ILayerManagementService _layerManagementService;
		private readonly ILogger<EnvironmentVariablesApiController> _logger;
		
		/// <summary>
		/// Map key for one variable: its Id paired with its OriginId, stored as ParentId. As a
		/// struct without overrides it uses field-by-field default equality, so two pairs built
		/// from equal strings find the same dictionary entry. The same Id under a different origin
		/// is a separate entry.
		/// </summary>
		private struct IdPair
		{
			private string Id { get; set; }

			private string ParentId { get; set; }

			public IdPair(string id, string parentId)
			{
				Id = id;
				ParentId = parentId;
			}
		}

		public EnvironmentVariablesApiController(IAmServerConfigurationService remoteServerConfigurationService,
		                                         IVariableProviderService variableOverrideService,
		                                         ICollectionsManagementService collectionManagementService,
		                                         ILayerManagementService layerManagementService,
		                                         ILogger<EnvironmentVariablesApiController> logger)
		{
			_remoteServerConfigurationService = remoteServerConfigurationService;
			_variableOverrideService = variableOverrideService;
			_collectionManagementService = collectionManagementService;
			_layerManagementService = layerManagementService;
			_logger = logger;
		}

		/// <summary>
		/// Returns the merged variables of one package. FixEntityPackageVariables also calls it
		/// with a request built per package, so a change here also changes what layers and
		/// collections receive.
		/// </summary>
		[HttpPost("package/")]
		public async Task<IEnumerable<VariableOverrideModel>> GetPackageVariables([FromBody]EntityMoveRequest entityMoveRequest)
		{
			var authorizationContext = AmAuthorizationContext.FromHttpContext(HttpContext);
			// Source variables go in first, so the later target merge can only update keys the
			// source has; variables that exist only in the target never reach the result.
			var variableMap = new Dictionary<IdPair, VariableOverrideModel>();

			if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Remote)
			{
				// The target key's AmServerId must match a configured server; otherwise
				// FirstOrDefault gives null and reading its Url throws.
				var targetServer =
					_remoteServerConfigurationService.GetAmServers()
					                                 .FirstOrDefault(s => s.Id == entityMoveRequest.TargetEnvironmentKey.AmServerId);

				var sourcePackageVariables = _variableOverrideService.GetPackageVariables(entityMoveRequest.SourceEnvironmentKey.Id,
				                                                                          entityMoveRequest.EntityId);

				sourcePackageVariables.ForEach(package => AddToMap(variableMap, package, ItemType.EntityPackage));

				using (var client = new TokenHttpClient(authorizationContext))
				{
					var uri = $"{targetServer.Url}/{AmRoutes.RemotePackageVariablesAction}/{entityMoveRequest.TargetEnvironmentKey.Id}/{entityMoveRequest.EntityId}";
					var response = await client.GetAsync(uri);
					var apiResponse = await response.GetResponse<List<AmVariableOverrideModel>>();

					// A null Result leaves the map holding only source values, and the caller
					// still receives them.
					if (apiResponse.Result != null)
					{
						MergeWithTargetPreference(variableMap, apiResponse.Result, ItemType.EntityPackage, entityMoveRequest.PreferSourceValues);
					}	
				}
			}
			else if (entityMoveRequest.SourceEnvironmentKey.Remote && entityMoveRequest.TargetEnvironmentKey.Local)
			{
				var sourceServer =
					_remoteServerConfigurationService.GetAmServers()
					                                 .FirstOrDefault(s => s.Id == entityMoveRequest.SourceEnvironmentKey.AmServerId);

				// When the remote Result is null nothing is added, so the local merge finds no
				// matching keys and the result is empty.
				List<AmVariableOverrideModel> remotePackageVariables = null;

				using (var client = new TokenHttpClient(authorizationContext))
				{
					var uri = $"{sourceServer.Url}/{AmRoutes.RemotePackageVariablesAction}/{entityMoveRequest.SourceEnvironmentKey.Id}/{entityMoveRequest.EntityId}";
					var response = await client.GetAsync(uri);
					var apiResponse = await response.GetResponse<List<AmVariableOverrideModel>>();
					remotePackageVariables = apiResponse.Result;
					remotePackageVariables?.ForEach(package => AddToMap(variableMap, package, ItemType.EntityPackage));
				}

				var localCollectionPackages = _variableOverrideService.GetPackageVariables(entityMoveRequest.TargetEnvironmentKey.Id,
				                                                                           entityMoveRequest.EntityId);

				MergeWithTargetPreference(variableMap, localCollectionPackages, ItemType.EntityPackage, entityMoveRequest.PreferSourceValues);
			}
			else if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Local)
			{
				// Both sides come from the same local provider and differ only in environment Id.
				var sourceCollectionPackages = _variableOverrideService.GetPackageVariables(entityMoveRequest.SourceEnvironmentKey.Id,
				                                                                            entityMoveRequest.EntityId);

				sourceCollectionPackages.ForEach(package => AddToMap(variableMap, package, ItemType.EntityPackage));

				var localCollectionPackages = _variableOverrideService.GetPackageVariables(entityMoveRequest.TargetEnvironmentKey.Id,
				                                                                           entityMoveRequest.EntityId);

				MergeWithTargetPreference(variableMap, localCollectionPackages, ItemType.EntityPackage, entityMoveRequest.PreferSourceValues);
			}

			// Remote-to-remote requests match no branch and yield an empty sequence. The ordering
			// is deferred and runs when the caller enumerates the result.
			return variableMap.Select(x => (x.Value)).OrderBy(x => x.PackageName).ThenBy(x => x.PackageVariable.FriendlyName);
		}

		[HttpPost("layer/")]
		public async Task<IActionResult> GetLayerVariables([FromBody]EntityMoveRequest entityMoveRequest)
		{
			var authorizationContext = AmAuthorizationContext.FromHttpContext(HttpContext);
			var variableMap = new Dictionary<IdPair, VariableOverrideModel>();
			// The source layer is loaded before branching because FixEntityPackageVariables needs
			// its package list; a failed remote load gives null, and that step is then skipped.
			var sourceLayer = await GetSourceLayer(entityMoveRequest, authorizationContext);

			List<AmVariableOverrideModel> containers;
			if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Remote)
			{
				// get layer variables from remote layer and fix the overridden package variables
				var targetServer =
					_remoteServerConfigurationService.GetAmServers()
					                                 .FirstOrDefault(s => s.Id == entityMoveRequest.TargetEnvironmentKey.AmServerId);

				// In this branch containers holds the source variables; in the other two it holds
				// the target's. In each case it is the list the fix or merge step consumes.
				containers = _variableOverrideService.GetLayerVariables(entityMoveRequest.SourceEnvironmentKey.Id, entityMoveRequest.EntityId);

				containers.ForEach(package => AddToMap(variableMap, package, ItemType.EntityLayer));

				using (var client = new TokenHttpClient(authorizationContext))
				{
					var uri = $"{targetServer.Url}/{AmRoutes.RemoteLayerVariablesAction}/{entityMoveRequest.TargetEnvironmentKey.Id}/{entityMoveRequest.EntityId}";
					var response = await client.GetAsync(uri);
					var apiResponse = await response.GetResponse<List<AmVariableOverrideModel>>();

					if (apiResponse.Result != null)
					{
						if (sourceLayer != null)
						{
							// This call must come before the merge, because it may append built
							// package entries to apiResponse.Result, which the merge then reads.
							await FixEntityPackageVariables(sourceLayer.PackageList, containers, apiResponse.Result, entityMoveRequest);
						}

						MergeWithTargetPreference(variableMap, apiResponse.Result, ItemType.EntityLayer, entityMoveRequest.PreferSourceValues);
					}	
				}
			}
			else if (entityMoveRequest.SourceEnvironmentKey.Remote && entityMoveRequest.TargetEnvironmentKey.Local)
			{
				var sourceServer =
					_remoteServerConfigurationService.GetAmServers()
					                                 .FirstOrDefault(s => s.Id == entityMoveRequest.SourceEnvironmentKey.AmServerId);

				List<AmVariableOverrideModel> remoteCollectionVariables = null;

				using (var client = new TokenHttpClient(authorizationContext))
				{
					var uri = $"{sourceServer.Url}/{AmRoutes.RemoteLayerVariablesAction}/{entityMoveRequest.SourceEnvironmentKey.Id}/{entityMoveRequest.EntityId}";
					var response = await client.GetAsync(uri);
					var apiResponse = await response.GetResponse<List<AmVariableOverrideModel>>();
					remoteCollectionVariables = apiResponse.Result;
					remoteCollectionVariables?.ForEach(package => AddToMap(variableMap, package, ItemType.EntityLayer));
				}
				
				containers = _variableOverrideService.GetLayerVariables(entityMoveRequest.TargetEnvironmentKey.Id, entityMoveRequest.EntityId);

				if (sourceLayer != null)
				{
					// remoteCollectionVariables is null when the remote sent no Result;
					// FixEntityPackageVariables then attaches no source overrides.
					await FixEntityPackageVariables(sourceLayer.PackageList, remoteCollectionVariables,
					                                                                 containers,
					                                                                 entityMoveRequest);
				}

				// containers may have gained entries from the fix step above, and those are merged
				// like the target's own entries.
				MergeWithTargetPreference(variableMap, containers, ItemType.EntityLayer, entityMoveRequest.PreferSourceValues);
			}
			else if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Local)
			{
				var sourceCollectionPackages = _variableOverrideService.GetLayerVariables(entityMoveRequest.SourceEnvironmentKey.Id,
				                                                                            entityMoveRequest.EntityId);

				sourceCollectionPackages.ForEach(package => AddToMap(variableMap, package, ItemType.EntityLayer));

				containers = _variableOverrideService.GetLayerVariables(entityMoveRequest.TargetEnvironmentKey.Id,
				                                                                           entityMoveRequest.EntityId);

				if (sourceLayer != null)
				{
					await FixEntityPackageVariables(sourceLayer.PackageList, sourceCollectionPackages,
					                                                                 containers,
					                                                                 entityMoveRequest);
				}

				MergeWithTargetPreference(variableMap, containers, ItemType.EntityLayer, entityMoveRequest.PreferSourceValues);
			}

			return Ok(variableMap.Select(x => x.Value).OrderBy(x => x.PackageName).ThenBy(x => x.PackageVariable.FriendlyName));
		}
		
		[HttpPost("collection/")]
		public async Task<IActionResult> GetCollectionVariables([FromBody]EntityMoveRequest entityMoveRequest)
		{
			var authorizationContext = AmAuthorizationContext.FromHttpContext(HttpContext);
			var variableMap = new Dictionary<IdPair, VariableOverrideModel>();
			// Loaded up front for the same reason as the source layer: its package list feeds
			// FixEntityPackageVariables, and a null skips that step.
			var sourceCollection = await GetSourceCollection(entityMoveRequest, authorizationContext);

			List<AmVariableOverrideModel> containers;
			if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Remote)
			{
				// get collection variables from remote collection and fix the overridden package variables
				containers = _variableOverrideService.GetCollectionVariables(entityMoveRequest.SourceEnvironmentKey.Id, entityMoveRequest.EntityId);

				var targetServer =
					_remoteServerConfigurationService.GetAmServers()
					                                 .FirstOrDefault(s => s.Id == entityMoveRequest.TargetEnvironmentKey.AmServerId);

				containers.ForEach(package => AddToMap(variableMap, package, ItemType.EntityCollection));

				using (var client = new TokenHttpClient(authorizationContext))
				{
					var uri = $"{targetServer.Url}/{AmRoutes.RemoteCollectionVariablesAction}/{entityMoveRequest.TargetEnvironmentKey.Id}/{entityMoveRequest.EntityId}";
					var response = await client.GetAsync(uri);
					var apiResponse = await response.GetResponse<List<AmVariableOverrideModel>>();

					if (apiResponse.Result != null)
					{
						if (sourceCollection != null)
						{
							// Must run before the merge below, because it may add entries to
							// apiResponse.Result in place.
							await FixEntityPackageVariables(sourceCollection.PackageList, containers, apiResponse.Result, entityMoveRequest);
						}

						MergeWithTargetPreference(variableMap, apiResponse.Result, ItemType.EntityCollection, entityMoveRequest.PreferSourceValues);
					}	
				}
			}
			else if (entityMoveRequest.SourceEnvironmentKey.Remote && entityMoveRequest.TargetEnvironmentKey.Local)
			{
				var sourceServer =
					_remoteServerConfigurationService.GetAmServers()
					                                 .FirstOrDefault(s => s.Id == entityMoveRequest.SourceEnvironmentKey.AmServerId);

				List<AmVariableOverrideModel> remoteCollectionVariables = null;

				using (var client = new TokenHttpClient(authorizationContext))
				{
					var uri = $"{sourceServer.Url}/{AmRoutes.RemoteCollectionVariablesAction}/{entityMoveRequest.SourceEnvironmentKey.Id}/{entityMoveRequest.EntityId}";
					var response = await client.GetAsync(uri);
					var apiResponse = await response.GetResponse<List<AmVariableOverrideModel>>();
					remoteCollectionVariables = apiResponse.Result;
					remoteCollectionVariables?.ForEach(package => AddToMap(variableMap, package, ItemType.EntityCollection));
				}

				// The local target's collection variables are read only after the remote source
				// has filled the map.
				containers = _variableOverrideService.GetCollectionVariables(entityMoveRequest.TargetEnvironmentKey.Id, entityMoveRequest.EntityId);

				if (sourceCollection != null)
				{
					await FixEntityPackageVariables(sourceCollection.PackageList, remoteCollectionVariables,
					                                                                 containers,
					                                                                 entityMoveRequest);
				}

				MergeWithTargetPreference(variableMap, containers, ItemType.EntityCollection, entityMoveRequest.PreferSourceValues);
			}
			else if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Local)
			{
				var sourceCollectionPackages = _variableOverrideService.GetCollectionVariables(entityMoveRequest.SourceEnvironmentKey.Id,
				                                                                            entityMoveRequest.EntityId);

				sourceCollectionPackages.ForEach(package => AddToMap(variableMap, package, ItemType.EntityCollection));

				containers = _variableOverrideService.GetCollectionVariables(entityMoveRequest.TargetEnvironmentKey.Id,
				                                                                           entityMoveRequest.EntityId);

				if (sourceCollection != null)
				{
					await FixEntityPackageVariables(sourceCollection.PackageList, sourceCollectionPackages,
					                                                                 containers,
					                                                                 entityMoveRequest);
				}

				MergeWithTargetPreference(variableMap, containers, ItemType.EntityCollection, entityMoveRequest.PreferSourceValues);
			}

			// Sorted like the other endpoints, by package name and then by the package variable's
			// friendly name.
			return Ok(variableMap.Select(x => x.Value).OrderBy(x => x.PackageName).ThenBy(x => x.PackageVariable.FriendlyName));
		}

		/// <summary>
		/// Loads the source collection either from the local collection service or from the remote
		/// server. Remote failures are logged and give null, which callers treat as no package
		/// list. Exceptions from the local call are not caught and propagate to the action.
		/// </summary>
		private async Task<CollectionDetailsDto> GetSourceCollection(EntityMoveRequest entityMoveRequest,
		                                                             AmAuthorizationContext authorizationContext)
		{
			CollectionDetailsDto sourceCollection = null;
			if (entityMoveRequest.SourceEnvironmentKey.Local)
			{
				sourceCollection = _collectionManagementService.GetCollection(entityMoveRequest.SourceEnvironmentKey.Id, entityMoveRequest.EntityId, true, false, true);
			}
			else
			{
				try
				{
					sourceCollection =
						await _collectionManagementService.GetRemoteCollection(entityMoveRequest.SourceEnvironmentKey.AmServerId,
						                                                       entityMoveRequest.SourceEnvironmentKey.Id,
						                                                       entityMoveRequest.EntityId,
						                                                       authorizationContext);
				}
				catch (Exception e)
				{
					_logger.LogError(e.ToString());
				}
			}

			return sourceCollection;
		}

		/// <summary>
		/// Same pattern as GetSourceCollection: local layers come straight from the layer service,
		/// and remote failures are logged and return null.
		/// </summary>
		private async Task<LayerDetailsDto> GetSourceLayer(EntityMoveRequest entityMoveRequest,
		                                                         AmAuthorizationContext authorizationContext)
		{
			LayerDetailsDto sourceLayer = null;
			if (entityMoveRequest.SourceEnvironmentKey.Local)
			{
				sourceLayer = _layerManagementService.GetLayer(entityMoveRequest.SourceEnvironmentKey.Id, entityMoveRequest.EntityId);
			}
			else
			{
				try
				{
					sourceLayer =
						await _layerManagementService.GetRemoteLayer(entityMoveRequest.SourceEnvironmentKey.AmServerId,
						                                                       entityMoveRequest.SourceEnvironmentKey.Id,
						                                                       entityMoveRequest.EntityId,
						                                                       authorizationContext);
				}
				catch (Exception e)
				{
					_logger.LogError(e.ToString());
				}
			}

			return sourceLayer;
		}

		/// <summary>
		/// Fills an empty target variable list with one entry per source package, so the merge
		/// still has package values to apply. It runs only when target values are preferred, the
		/// source entity has packages and targetVariables is empty. Emptiness is checked once
		/// before the loop, so entries appended for earlier packages do not stop later ones.
		/// targetVariables is changed in place, and it is the same list the caller merges next.
		/// </summary>
		private async Task FixEntityPackageVariables(PackageListDetails sourceEntityPackageList, List<AmVariableOverrideModel> sourceVariables,
		                                             List<AmVariableOverrideModel> targetVariables, EntityMoveRequest entityMoveRequest)
		{
			if (!entityMoveRequest.PreferSourceValues && sourceEntityPackageList.EntityPackages.Any() && targetVariables.Count == 0)
			{
				foreach (var package in sourceEntityPackageList.EntityPackages)
				{
					List<VariableOverrideModel> packageVariables = null;
					try
					{
						// Reuses the package endpoint with the outer request's environments, so
						// each package gets its own source and target merge, including one remote
						// call per package when a side is remote. Guid.Parse runs inside the try,
						// so a package Id that is not a GUID is logged and skipped like any other
						// failure.
						var variableOverrideModels = await GetPackageVariables(new EntityMoveRequest
						{
							EntityId = Guid.Parse(package.Id),
							ObjectType = ObjectType.Package,
							SourceEnvironmentKey = entityMoveRequest.SourceEnvironmentKey,
							TargetEnvironmentKey = entityMoveRequest.TargetEnvironmentKey,
							PreferSourceValues = entityMoveRequest.PreferSourceValues
						});

						packageVariables = variableOverrideModels.ToList();
					}
					catch (Exception e)
					{
						_logger.LogError(e.ToString());
					}
					// Packages with no variables, or whose lookup failed, add nothing.
					if (packageVariables != null && packageVariables.Any())
					{
						// Overrides come from the source entity's variables, limited to those
						// whose OriginId equals this package's Id; null source variables give an
						// empty list.
						var sourceCustomVariableModels =
							sourceVariables == null ? new List<AmVariableModel>() : sourceVariables.SelectMany(v => v.OverridenVariableModels)
							                                                                       .Where(v => v.OriginId == package.Id).ToList();

						// Because PreferSourceValues is false here, each PackageVariable already
						// holds the target's model wherever the target had the key, so the built
						// entry carries target values split by scope. Example: a package returning
						// global A and B and private C yields GlobalVariableModels [A, B] and
						// PrivateVariableModels [C].
						targetVariables.Add(new AmVariableOverrideModel
						{
							PackageName = package.Name,
							GlobalVariableModels = packageVariables.Where(v => v.PackageVariable.VariableScope == VariableScope.Global)
							                                       .Select(v => v.PackageVariable).ToList(),
							PrivateVariableModels = packageVariables.Where(v => v.PackageVariable.VariableScope == VariableScope.Private)
							                                        .Select(v => v.PackageVariable).ToList(),
							OverridenVariableModels = sourceCustomVariableModels,
						});
					}
					packageVariables = null;
				}
			}
		}

		/// <summary>
		/// Applies target values onto entries already in the map. It does nothing when the request
		/// prefers source values. Overrides are applied after globals and privates, so for
		/// collections an override wins over the plain target value. Example: a source global keyed
		/// (x, p) with value 1, a target global with value 2 and a target override with value 3.
		/// With PreferSourceValues false, PackageVariable becomes the value-2 model and
		/// CollectionVariable ends as the value-3 model flagged IsOverridden. With true, both stay
		/// as AddToMap set them.
		/// </summary>
		private void MergeWithTargetPreference(Dictionary<IdPair, VariableOverrideModel> variableMap,
		                                       List<AmVariableOverrideModel> models, ItemType itemType, bool preferSourceValues)
		{
			if (!preferSourceValues)
			{
				models.ForEach(c =>
				{
					c.GlobalVariableModels.ForEach(f => MergeTargetVariable(variableMap, f, itemType));
					c.PrivateVariableModels.ForEach(f => MergeTargetVariable(variableMap, f, itemType));
					c.OverridenVariableModels.ForEach(f =>
					{
						// Overrides whose key the source lacks are dropped. The target's own
						// override object is stored and flagged, not a clone of it.
						if (variableMap.ContainsKey(new IdPair(f.Id, f.OriginId)))
						{
							variableMap[new IdPair(f.Id, f.OriginId)].CollectionVariable = f;
							variableMap[new IdPair(f.Id, f.OriginId)].CollectionVariable.IsOverridden = true;
						}
					});
				});
			}
		}

		/// <summary>
		/// Only keys the source put into the map are updated. For collections the same target
		/// object becomes both PackageVariable and CollectionVariable, and a later override
		/// assignment replaces CollectionVariable instead of editing that shared object.
		/// </summary>
		private static void MergeTargetVariable(Dictionary<IdPair, VariableOverrideModel> variableMap, AmVariableModel targetVariable, ItemType itemType)
		{
			if (variableMap.ContainsKey(new IdPair(targetVariable.Id, targetVariable.OriginId)))
			{
				var variable = variableMap[new IdPair(targetVariable.Id, targetVariable.OriginId)];

				variable.PackageVariable = targetVariable;
				if (itemType == ItemType.EntityCollection)
					variable.CollectionVariable = targetVariable;
			}
		}
		
		/// <summary>
		/// Copies a variable into a new object with its own Filters list, so flagging or editing
		/// the collection-side copy leaves the package-side model unchanged. IsOverridden is not
		/// copied, so a clone starts with that property's default.
		/// </summary>
		private AmVariableModel CloneModel(AmVariableModel model)
		{
			return new AmVariableModel
			{
				Description = model.Description,
				FriendlyName = model.FriendlyName,
				Type = model.Type,
				Value = model.Value,
				Id = model.Id,
				OriginId = model.OriginId,
				Name = model.Name,
				VariableScope = model.VariableScope,
				Filters = model.Filters.ToList()
			};
		}

		/// <summary>
		/// Turns one source model into map entries. Every global variable gets an entry, and for
		/// collections each entry also gets an independent clone as CollectionVariable. Duplicate
		/// keys among the globals make ToDictionary throw.
		/// </summary>
		private void AddToMap(Dictionary<IdPair, VariableOverrideModel> variableMap, AmVariableOverrideModel model, ItemType itemType)
		{
			var mapped = model.GlobalVariableModels.ToDictionary(x => new IdPair(x.Id, x.OriginId), x => new VariableOverrideModel
			{
				PackageName = model.PackageName,
				PackageVariable = x,
				CollectionVariable = (itemType == ItemType.EntityCollection) ? CloneModel(x) : null
			});

			// Overrides are applied before private variables are added, so only an override
			// matching a global key takes effect. For layers and packages, CollectionVariable
			// starts null, yet a matching override still sets it.
			model.OverridenVariableModels.ForEach(v =>
			{
				if (mapped.ContainsKey(new IdPair(v.Id, v.OriginId)))
				{
					mapped[new IdPair(v.Id, v.OriginId)].CollectionVariable = CloneModel(v);
					mapped[new IdPair(v.Id, v.OriginId)].CollectionVariable.IsOverridden = true;
				}
			});

			// A private variable whose key equals a global's is skipped, so the global entry
			// stands.
			model.PrivateVariableModels.ForEach(v =>
			{
				if (!mapped.ContainsKey(new IdPair(v.Id, v.OriginId)))
					mapped.Add(new IdPair(v.Id, v.OriginId), new VariableOverrideModel
					{
						PackageName = model.PackageName,
						PackageVariable = v,
						CollectionVariable = (itemType == ItemType.EntityCollection) ? CloneModel(v) : null
					});
			});

			// Uses Add rather than the indexer, so a key already added by an earlier model throws
			// ArgumentException instead of overwriting that entry.
			foreach (var item in mapped)
			{
				variableMap.Add(item.Key, item.Value);
			}
		}
	}
}
