using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Services.Hypervisors
{
    /// <summary>
    /// Lists directories under path on the hypervisor given by connectionInfo; environmentId is
    /// passed alongside the connection.
    /// </summary>
    public interface IVmWareFileService
    {
        /// <summary>
        /// Gets the directories.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="path">The path.</param>
        /// <returns>List of folders</returns>
        Task<IEnumerable<DataStoreFile>> GetDirectories(ConnectionInfo connectionInfo, Guid environmentId, string path);
    }
}
