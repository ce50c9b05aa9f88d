using System;

namespace AM.Services.Synchronization.Models
{
    /// <summary>
    /// An environment that another AM server placed in a tenant.
    /// </summary>
    public class Update
    {
        /// <summary>
        /// The chain and the environment must both exist here, or the update is skipped.
        /// </summary>
        public Guid DtapId { get; set; }

        public Guid EnvironmentId { get; set; }
    }
}
