/*
 * Builds the "Layers" branch of an environment comparison as a flat list. Layers from the source
 * and target stores are merged by Id, and each becomes a CompareObject whose source and target
 * details come from the matching store. Each object resolves its own state, and the root's state
 * is resolved after all of them. Unlike collections, layers keep no parent/child structure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Models.Data.EnvironmentCompare.Infrastructure;
using AM.Web.Models.Data.EnvironmentCompare.Utilities;
using AutomationMachine.Data.Domain.Models.Lightweight;

namespace AM.Web.Services.Data.EnvironmentCompare
{
	public class LayerRootObjectCreator : IComparisonRootObjectCreator
	{
		private readonly EnvironmentComparePair _environmentComparePair;

		public LayerRootObjectCreator(EnvironmentComparePair environmentComparePair)
		{
			_environmentComparePair = environmentComparePair;
		}

		public async Task<RootObject> GetRootObject()
		{
			var layerRootObject = new RootObject
			{
				Name = "Layers"
			};

			var comparedLayers = await GetComparedLayers();

			layerRootObject.CompareObjects.AddRange(comparedLayers);
			layerRootObject.ResolveCompareStates();

			return layerRootObject;
		}

		private async Task<IEnumerable<CompareObject>> GetComparedLayers()
		{
			var combinedLayers = await GetCombinedAmLayers();

			// The name passed to the constructor comes from the merged entry, which is the source
			// copy whenever the layer exists in the source.
			var layerCompareObjects = combinedLayers.Select(aml => new CompareObject(aml.Name)
				{
					Id = aml.Id,
					ObjectType = ObjectType.Layer
				})
				.ToList();

			MapDifferences(layerCompareObjects);

			return layerCompareObjects;
		}

		private void MapDifferences(IEnumerable<CompareObject> layerCompareObjects)
		{
			foreach (var compareObject in layerCompareObjects)
			{
				// source
				var sourceLayer = _environmentComparePair.Source.GetLayer(compareObject.Id);
				// When a store has no layer under this Id, that side's info is left as
				// constructed.
				if (sourceLayer != null)
				{
					compareObject.SourceObjectInfo.Name = sourceLayer.Name;
					compareObject.SourceObjectInfo.Version = sourceLayer.Version;
					compareObject.SourceObjectInfo.Locked = sourceLayer.Locked;
				}

				var targetLayer = _environmentComparePair.Target.GetLayer(compareObject.Id);
				if (targetLayer != null)
				{
					compareObject.TargetObjectInfo.Name = targetLayer.Name;
					compareObject.TargetObjectInfo.Version = targetLayer.Version;
					compareObject.TargetObjectInfo.Locked = targetLayer.Locked;
				}

				compareObject.ResolveCompareStates();
			}
		}

		private async Task<IEnumerable<AmLightweightObject>> GetCombinedAmLayers()
		{
			// The two reads run sequentially, each on a thread-pool thread.
			var sourceLayers = await Task.Run(() => _environmentComparePair.Source.GetLayers());
			var targetLayers = await Task.Run(() => _environmentComparePair.Target.GetLayers());

			var combinedAmLayers = new List<AmLightweightObject>(sourceLayers);
			// Source layers come first, then target-only ones; source {L1,L2} and target {L2,L3}
			// give L1,L2,L3.
			combinedAmLayers.AddRange(targetLayers.Where(tl => !sourceLayers.Any(sl => sl.Id == tl.Id)));
			return combinedAmLayers;
		}
	}
}
