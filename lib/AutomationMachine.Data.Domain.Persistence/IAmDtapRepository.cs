/*
 * Declares the store of DTAP chains, the environments they group and the AM server records, with
 * get, add, edit and delete for each. Environments can be listed with or without templates, and a
 * chain can be looked up through one of its environments.
 */
using System;
using System.Collections.Generic;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models.Environment;

namespace AutomationMachine.Data.Domain.Persistence
{
    /// <summary>
    /// The tenants (DTAP chains) with their environments, and the settings of the AM server.
    /// </summary>
    public partial interface IAmDtapRepository
    {
        AmDtapChain GetDtapChain(Guid dtapId);

        IEnumerable<AmDtapChain> GetAllDtapChains();

        AmDtapChain GetAmDtapChainByEnvironmentId(Guid environmentId);

        void AddDtapChain(AmDtapChain dtapChain);

        void EditDtapChain(AmDtapChain dtapChain);

        void DeleteDtapChain(Guid dtapId);

        /// <summary>
        /// includeTemplates defaults to true, so a call without arguments also lists template
        /// environments.
        /// </summary>
        IEnumerable<AmEnvironment> GetAllEnvironments(bool includeTemplates = true);

        AmEnvironment GetEnvironment(Guid environmentId);

        void AddEnvironment(AmEnvironment environment);

        void EditEnvironment(AmEnvironment environment);

        void DeleteEnvironment(Guid environmentId);

        void RefreshEnvironment(Guid environmentId);

        List<AmServer> GetAmServers();

        void AddAmServer(AmServer server);

        void EditAmServer(AmServer server);

        void DeleteAmServer(Guid serverId);
    }
}
