/*
 * Keeps a static map from environment id text to name, filled either from the DTAP data by
 * RegisterEnvironments or one entry at a time by Initialize. Initialize also creates the config
 * folder of each environment whose id parses as a GUID.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using AutomationMachine.Data.XmlPersistor.Dtap;

namespace AutomationMachine.Data.XmlPersistor.Utilities.Environment
{
    /// <summary>
    /// The ids and names of the environments that this server serves, each with its folder in place.
    /// </summary>
    public static class EnvironmentsInfoUtilities
    {
        private static readonly ConcurrentDictionary<string, string> Environments = new ConcurrentDictionary<string, string>();

        public static void Initialize(string environmentId, string environmentName)
        {
            // Ids that do not parse are still recorded, but no folder is made for them.
            if (System.Guid.TryParse(environmentId, out var id))
            {
                Directory.CreateDirectory(Path.Combine(EnvironmentXmlRepository.GetEnvironmentFolder(id), "config"));
            }

            // A repeated id overwrites the earlier name.
            Environments[environmentId] = environmentName;
        }

        public static IEnumerable<KeyValuePair<string, string>> GetEnvironmentsIdInfo()
        {
            // Returns the live dictionary, so entries added later may show up while a caller
            // enumerates it.
            return Environments;
        }

        public static void RegisterEnvironments()
        {
            foreach (var environment in new DtapXmlRepository().GetAllEnvironments())
            {
                Initialize(environment.Id.ToString(), environment.Name);
            }
        }
    }
}
