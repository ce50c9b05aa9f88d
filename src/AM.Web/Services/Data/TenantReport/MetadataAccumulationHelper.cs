using System.Collections.Generic;
using System.Linq;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Models.Data.EnvironmentCompare.Utilities;

namespace AM.Web.Services.Data.TenantReport
{
    /// <summary>
    /// Helps with pre-processing the diffrences between the source and target environments to provide the required values to build the metadata table.
    /// </summary>
    public class MetadataAccumulationHelper
    {

        /// <summary>
        /// The name of the source environment for the comparison.
        /// </summary>
        public string SourceEnvironmentName;

        /// <summary>
        /// The differences of the environments given as their id's with the id of the environment they belong to.
        /// </summary>
        public readonly List<DifferentObject> DifferentObjectsEnvironmentwise;
            
        /// <summary>
        /// The differences of the environments given as their name and their object type.
        /// Example: 'Python37-64bit', 'ApplicationBlock'.
        /// </summary>
        public readonly List<MissingObject> MissingObjects;

        /// <summary>
        /// Collection of objects and whether they are being updated or created in the source environment.
        /// </summary>
        private readonly Dictionary<string, string> _createdOrUpdated;
        /// <summary>
        /// Compare state per target key (name + version). A Missing state never overwrites a state
        /// already stored.
        /// </summary>
        private Dictionary<string, CompareState> _targetEnvironmentObjectsCompareStates;


        /// <summary>
        /// Resets the stored data about the missing objects.
        /// </summary>
        public void ResetMissingObjects()
        {
            // Clears only the compare states. MissingObjects, DifferentObjectsEnvironmentwise and
            // recorded change types are kept.
            _targetEnvironmentObjectsCompareStates = new Dictionary<string, CompareState>();
        }

        /// <summary>
        /// Returns how many objects are missing in the compared environment.
        /// </summary>
        public int GetNumberOfMissingObjects()
        {
            // Counts keys whose stored state is still Missing, meaning objects that were never
            // seen as present.
            return _targetEnvironmentObjectsCompareStates.Count(pair => pair.Value == CompareState.Missing);
        }

        /// <summary>
        /// Gets the modification type(Created/Updated) of the source object from the stored created and updated collection.
        /// </summary>
        /// <param name="name">The unique name.</param>
        /// <param name="version">The version of the source object.</param>
        /// <param name="environmentName">The environment name.</param>
        public string GetChangeType(string name, string version, string environmentName)
        {
            // Pieces are joined without a separator, e.g. "App", "1.2", "Prod" give "App1.2Prod".
            string key = GetSourceCompareObjectKey(name, version, environmentName);

            if (!_createdOrUpdated.ContainsKey(key))
            {
                // An empty string means no change type was recorded for this object.
                return string.Empty;
            }

            return _createdOrUpdated.First(pair => pair.Key == key).Value;
        }

        public MetadataAccumulationHelper()
        {
            MissingObjects = new List<MissingObject>();
            DifferentObjectsEnvironmentwise = new List<DifferentObject>();
            _createdOrUpdated = new Dictionary<string, string>();
            ResetMissingObjects();
        }

        /// <summary>
        /// Gets the key for the given object.
        /// </summary>
        /// <param name="compareObject">The compare object.</param>
        private static string GetTargetObjectKey(CompareObject compareObject)
        {
            // The environment is not part of this key, so the same name and version share one
            // state across all environments compared. Example: "Python37" + "3" gives "Python373".
            return compareObject.TargetObjectInfo.Name + compareObject.TargetObjectInfo.Version;
        }

        /// <summary>
        /// Creates unique key for the comparison.
        /// </summary>
        /// <param name="name">The name of the object.</param>
        /// <param name="version">The version of the object.</param>
        /// <param name="environmentName">The name of the environment of the object.</param>
        private static string GetSourceCompareObjectKey(string name, string version, string environmentName) =>
            name + version + environmentName;

        /// <summary>
        /// Package categories are skipped. Every other object gets its change type recorded.
        /// Missing source states are stored but add nothing to TotalItemsCount or DifferencesCount.
        /// Each object/environment pair is listed at most once as different.
        /// </summary>
        public void AccumulateComparisonMetadata(
            System.Guid environmentId,
            CompareObject compareObject,
            EnvironmentsComparisonMetadata environmentsComparisonMetadata)
        {
            if (compareObject.ObjectType == ObjectType.PackageCategory)
            {
                return;
            }

            // Runs before the Missing early return, so Missing/SingleInstance pairs still reach
            // MissingObjects.
            AccumulateObjectChangeType(compareObject);

            string key = GetTargetObjectKey(compareObject);

            if (compareObject.SourceCompareState != CompareState.Missing)
            {
                environmentsComparisonMetadata.TotalItemsCount++;
                AccumulateState(key, compareObject.SourceCompareState);
            }
            else
            {
                AccumulateState(key, compareObject.SourceCompareState);
                return;
            }

            if (compareObject.SourceCompareState != CompareState.Equal ||
                compareObject.TargetCompareState != CompareState.Equal)
            {
                environmentsComparisonMetadata.DifferencesCount++;

                AccumulateState(key, compareObject.SourceCompareState);

                // Prevents duplicate entries for the same object in the same environment. The
                // check is a linear scan of the list.
                if (!DifferentObjectsEnvironmentwise.Any(
                    o => o.Id == compareObject.Id && o.EnvironmentId == environmentId))
                {
                    DifferentObjectsEnvironmentwise.Add(new DifferentObject(compareObject.Id, environmentId));
                }
            }
        }

        /// <summary>
        /// The key includes SourceEnvironmentName, so it must be set before accumulating. A later
        /// call with the same key overwrites the earlier change type.
        /// </summary>
        private void AccumulateObjectChangeType(CompareObject compareObject)
        {
            string key = GetSourceCompareObjectKey(
                compareObject.SourceObjectInfo.Name,
                compareObject.SourceObjectInfo.Version.ToString(),
                SourceEnvironmentName);

            // Any other combination of states records nothing.
            if (compareObject.SourceCompareState == CompareState.SingleInstance &&
                compareObject.TargetCompareState == CompareState.Missing)
            {
                _createdOrUpdated[key] = "Created";
            }
            else if (compareObject.SourceCompareState == CompareState.Unequal &&
                  compareObject.TargetCompareState == CompareState.Unequal)
            {
                _createdOrUpdated[key] = "Updated";
            }
            else if (compareObject.SourceCompareState == CompareState.Missing &&
                compareObject.TargetCompareState == CompareState.SingleInstance)
            {
                MissingObjects.Add(new MissingObject
                {
                    EnvironmentName = SourceEnvironmentName,
                    Name = compareObject.SourceObjectInfo.Name,
                    Type = compareObject.ObjectType
                });
            }
        }

        /// <summary>
        /// Missing only adds a key that is absent. Any other state overwrites. A key seen as
        /// present once therefore stops counting as missing.
        /// </summary>
        private void AccumulateState(string key, CompareState sourceObjectCompareState)
        {
            if (_targetEnvironmentObjectsCompareStates.TryGetValue(key, out var existingCompareState))
            {
                if(sourceObjectCompareState != CompareState.Missing)
                {
                    _targetEnvironmentObjectsCompareStates[key] = sourceObjectCompareState;
                }
            }
            else
            {
                _targetEnvironmentObjectsCompareStates.Add(key, sourceObjectCompareState);
            }
        }
    }
}
