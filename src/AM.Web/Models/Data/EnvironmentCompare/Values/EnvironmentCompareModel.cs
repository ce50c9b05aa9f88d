/*
 * Value types for environment comparison: a key that identifies an environment and whether it is
 * hosted here, the result model that holds root nodes, the transport shape of a remote
 * environment's data, and a request naming two environments.
 */
using System;
using System.Collections.Generic;
using AutomationMachine.Data.Domain.Models.Lightweight;

namespace AM.Web.Models.Data.EnvironmentCompare.Values
{
    public class EnvironmentCompareKey
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Guid.Empty means the environment lives on this server, and any other value names a
        /// configured remote server, so Local and Remote are always opposites.
        /// </summary>
        public Guid AmServerId { get; set; } = Guid.Empty;

        /// <summary>
        /// Both flags are derived from AmServerId and skipped by Newtonsoft serialization, so only
        /// Id and AmServerId go into the JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool Local => AmServerId == Guid.Empty;

        [Newtonsoft.Json.JsonIgnore]
        public bool Remote => AmServerId != Guid.Empty;
    }

    public class EnvironmentCompareModel
    {
        public EnvironmentCompareKey SourceEnvironmentKey { get; set; }
        public EnvironmentCompareKey TargetEnvironmentKey { get; set; }

        #region View Models

        public List<Utilities.RootObject> RootObjects { get; set; } = new List<Utilities.RootObject>();

        #endregion
    }

    public class RemoteComparisonDto
    {
        public EnvironmentModel Environment { get; set; }
        /// <summary>
        /// These lists are not initialised and stay null if the JSON leaves them out.
        /// </summary>
        public List<AmLockableLightweightObject> Collections { get; set; }
        public List<AmLockableLightweightObject> Layers { get; set; }
        public List<AmLightweightObject> PackageCategories { get; set; }
        public List<AmLockableLightweightObject> Packages { get; set; }
    }

    public class RemoteEnvironmentCompareRequest
    {
        public EnvironmentCompareKey SourceEnvironmentKey { get; set; } = new EnvironmentCompareKey();
        public EnvironmentCompareKey TargetEnvironmentKey { get; set; } = new EnvironmentCompareKey();
    }
}
