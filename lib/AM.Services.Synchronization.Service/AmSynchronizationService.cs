/*
 * Applies environment placements sent by other AM servers to the local DTAP chains, and reloads
 * environments from the central folder. ReceiveUpdate edits one chain per update through the DTAP
 * repository. RefreshDtap makes the environment XML repository forget every known environment and
 * then registers the environments again.
 */
using System.Collections.Generic;
using System.Linq;
using AM.Services.Synchronization.Contracts;
using AM.Services.Synchronization.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;

namespace AM.Services.Synchronization.Service
{
    /// <summary>
    /// Applies the tenant updates that other AM servers send, and reloads the tenants from the central folder.
    /// </summary>
    public class AmSynchronizationService : IAmSynchronizationService
    {
        public void ReceiveUpdate(List<Update> updates)
        {
            var repository = AmRepository.GetDtapRepository();
            foreach (var update in updates)
            {
                var target = repository.GetDtapChain(update.DtapId);
                var environment = repository.GetEnvironment(update.EnvironmentId);
                // An update is skipped if its chain or environment is unknown, or if the chain
                // already holds that environment. Sending the same update twice therefore adds
                // nothing twice.
                if (target == null || environment == null || target.Environments.Any(e => e.Id == environment.Id))
                {
                    continue;
                }

                target.Environments.Add(environment);
                repository.EditDtapChain(target);
            }
        }

        public void RefreshDtap()
        {
            foreach (var environment in AmRepository.GetDtapRepository().GetAllEnvironments())
            {
                EnvironmentXmlRepository.Forget(environment.Id);
            }

            // The environments are registered again only after all of them have been forgotten.
            EnvironmentsInfoUtilities.RegisterEnvironments();
        }
    }
}
