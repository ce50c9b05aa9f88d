/*
 * Builds the "Collections" branch of an environment comparison as a tree. Collections from the
 * source and target stores are merged by Id, and each becomes a CollectionCompareObject whose
 * source and target details are filled from the matching store. The flat list is then rearranged
 * into a parent/child hierarchy whose top level holds the collections with no parent. The root's
 * compare state is resolved last, after every node has resolved its own.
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
	public class CollectionRootObjectCreator : IComparisonRootObjectCreator
	{
		private readonly EnvironmentComparePair _environmentComparePair;

		public CollectionRootObjectCreator(EnvironmentComparePair environmentComparePair)
		{
			_environmentComparePair = environmentComparePair;
		}

		public async Task<RootObject> GetRootObject()
		{
			var collectionRootObject = new RootObject
			{
				Name = "Collections"
			};

			var comparedCollections = await GetComparedCollections();

			collectionRootObject.CompareObjects.AddRange(comparedCollections);
			collectionRootObject.ResolveCompareStates();

			return collectionRootObject;
		}

		private async Task<IEnumerable<CompareObject>> GetComparedCollections()
		{
			var combinedAmCollections = await GetCombinedLightweightCollections();

			// initial mapping
			var collectionCompareObjects = combinedAmCollections.Select(amc =>
			{
				var compareObject = new CollectionCompareObject(amc.Name)
				{
					Id = amc.Id,
					ObjectType = ObjectType.Collection
				};
				return (CompareObject)compareObject;
			}).ToList();

			// map differences
			MapDifferences(collectionCompareObjects);
			return ResolveRelationships(combinedAmCollections, collectionCompareObjects);
		}

		/// <summary>
		/// Returns only the top-level nodes, with children attached through CompareObjects. Roots
		/// are removed from the working list, so the recursive child search only scans non-root
		/// nodes. A collection whose parent Id is missing from the merged list is never reached
		/// from a root and does not appear in the result.
		/// </summary>
		private static IEnumerable<CompareObject> ResolveRelationships(List<AmLightweightObject> combinedAmCollections, List<CompareObject> collectionCompareObjects)
		{
			var resolvedRootObjects = new List<CompareObject>();

			// make all non parent root objects
			foreach (var amCollection in combinedAmCollections.Where(c => c.Parent == null))
			{
				var compareObject = collectionCompareObjects.FirstOrDefault(c => c.Id == amCollection.Id);
				resolvedRootObjects.Add(compareObject);
				collectionCompareObjects.Remove(compareObject);
			}

			foreach (var resolvedRootObject in resolvedRootObjects)
			{
				AssignChildCompareObjects(resolvedRootObject, combinedAmCollections, collectionCompareObjects);
			}

			return resolvedRootObjects;
		}

		private static void AssignChildCompareObjects(CompareObject resolvedCompareObject, List<AmLightweightObject> combinedAmCollections, List<CompareObject> collectionCompareObjects)
		{
			// Parentage comes from the merged list, so for a collection present in both
			// environments the source copy's Parent decides where it sits. For example, source A
			// (no parent) and B (parent A) plus target-only C (parent B) give A → B → C.
			var childCollections = combinedAmCollections.Where(c => c.Parent != null && c.Parent.Id == resolvedCompareObject.Id).ToList();
			if (!childCollections.Any())
			{
				return;
			}

			// map child collections
			foreach (var childCollection in childCollections)
			{
				var childCompareObject = collectionCompareObjects.FirstOrDefault(c => c.Id == childCollection.Id);
				if (childCompareObject != null)
				{
					resolvedCompareObject.CompareObjects.Add(childCompareObject);
					// Depth-first: each child's own children are attached before the next sibling
					// is handled.
					AssignChildCompareObjects(childCompareObject, combinedAmCollections, collectionCompareObjects);
				}
			}
		}

		private void MapDifferences(IEnumerable<CompareObject> collectionCompareObjects)
		{
			foreach (var compareObject in collectionCompareObjects)
			{
				// source
				var sourceCollection = _environmentComparePair.Source.GetCollection(compareObject.Id);
				// When a store has no collection with this Id, that side's info is left as
				// constructed.
				if (sourceCollection != null)
				{
					compareObject.SourceObjectInfo.Name = sourceCollection.Name;
					compareObject.SourceObjectInfo.Version = sourceCollection.Version;
					compareObject.SourceObjectInfo.Locked = sourceCollection.Locked;
				}

				var targetCollection = _environmentComparePair.Target.GetCollection(compareObject.Id);
				if (targetCollection != null)
				{
					compareObject.TargetObjectInfo.Name = targetCollection.Name;
					compareObject.TargetObjectInfo.Version = targetCollection.Version;
					compareObject.TargetObjectInfo.Locked = targetCollection.Locked;
				}
				compareObject.ResolveCompareStates();
			}
		}

		private async Task<List<AmLightweightObject>> GetCombinedLightweightCollections()
		{
			// The two reads run one after the other, each on a thread-pool thread, not in
			// parallel.
			var sourceCollections = await Task.Run(() => _environmentComparePair.Source.GetCollections());
			var targetCollections = await Task.Run(() => _environmentComparePair.Target.GetCollections());

			var combinedAmCollections = new List<AmLightweightObject>(sourceCollections);
			// Source entries come first, then target entries whose Id the source lacks; source
			// {A,B} and target {B,C} give A,B,C, with B taken from the source.
			combinedAmCollections.AddRange(targetCollections.Where(tc => !sourceCollections.Any(sc => sc.Id == tc.Id)));
			return combinedAmCollections;
		}
	}
}
