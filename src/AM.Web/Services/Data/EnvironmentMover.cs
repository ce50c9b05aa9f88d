/*
 * Moves an environment out of the DTAP chain that holds it and into a target chain, updating both
 * the environment repository and the application usage database. Removal runs before the target is
 * looked up, so an unknown target id leaves the environment in no chain.
 */
using System;
using System.Linq;
using AM.Reporting.AppUsage.Server.Types;
using AM.Web.Services.Reporting.AppUsage;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;
using Microsoft.EntityFrameworkCore;

namespace AM.Web.Services.Data
{
    public class EnvironmentMover
    {
        public void MoveEnvironment(Guid environmentId, Guid targetDtapId)
        {
            var environment = ApplicationContext.Current
                .GetContext<IDataManagerContainer>()
                .GetEnvironmentsRepository()
                .GetEnvironment(environmentId);

            RemoveFromCurrentDtap(environmentId);
            AddToTargetDtap(targetDtapId, environment);
        }

        private void AddToTargetDtap(Guid targetDtapId, AmEnvironment environment)
        {
            var dtapChain = ApplicationContext.Current
                .GetContext<IDataManagerContainer>()
                .GetEnvironmentsRepository()
                .GetAllDtapChains().FirstOrDefault(dtap => dtap.Id == targetDtapId);

            if (dtapChain != null)
            {
                // The database link is written first; the in-memory chain is then changed and
                // persisted through EditDtapChain.
                UpdateDatabaseDtap(targetDtapId, environment.Id);

                dtapChain.Environments.TryAdd(environment);

                ApplicationContext.Current
                    .GetContext<IDataManagerContainer>()
                    .GetEnvironmentsRepository()
                    .EditDtapChain(dtapChain);
            }
        }

        /// <summary>
        /// Links an environment row to a DTAP row in the usage database, where both ids are stored
        /// as strings, creating the schema if needed. A missing DTAP row is created only when the
        /// environment row exists and the chain exists in the DTAP repository. Nothing is saved
        /// unless both rows are present.
        /// </summary>
        public void UpdateDatabaseDtap(Guid targetDtapId, Guid environmentId)
        {
            using var dbContext = new ApplicationUsageServerDbContext(DataFilePath.GetServersidePathToDb(ApplicationUsageServerRepository.DbFileName));
            dbContext.Database.EnsureCreated();

            var dtap = dbContext.Dtaps.FirstOrDefault(d => d.Id == targetDtapId.ToString());
            var env = dbContext.Environments.FirstOrDefault(e => e.Id == environmentId.ToString());
            if (env != null && dtap == null && AmRepository.GetDtapRepository().GetDtapChain(targetDtapId) != null)
            {
                dtap = dbContext.Dtaps.Add(new DtapDbModel { Id = targetDtapId.ToString() }).Entity;
            }

            if (env != null && dtap != null)
            {
                env.Dtap = dtap;
                dbContext.Environments.Update(env);

                dbContext.SaveChanges();
            }
        }

        private static void RemoveFromCurrentDtap(Guid environmentId)
        {
            var currentDtap = ApplicationContext.Current
                .GetContext<IDataManagerContainer>()
                .GetEnvironmentsRepository()
                .GetAllDtapChains()
                .FirstOrDefault(dtap => dtap.Environments.Any(e => e.Id == environmentId));
            if (currentDtap != null)
            {
                // Removes every entry with this id, but only from the first chain found to contain
                // it.
                currentDtap.Environments.RemoveAll(e => e.Id == environmentId);

                ApplicationContext.Current
                    .GetContext<IDataManagerContainer>()
                    .GetEnvironmentsRepository()
                    .EditDtapChain(currentDtap);
            }
        }
    }
}
