/*
 * Resets maintenance for the whole collection a computer belongs to, not for the computer alone.
 * The computer must exist and must belong to a collection before its collection id is passed to
 * the repository.
 */
using System;
using AM.Web.Imaging;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Exceptions;

namespace AM.Web.Services.Actions
{
    public class MaintenanceActionService : IMaintenanceActionService
    {
        public void ResetMaintenance(Guid environmentId, Guid computerId)
        {
            IEnvironmentManager environmentManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId);

            var computer = environmentManager.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException(string.Format("Computer with {0} not found.", computerId));
            }
            // An empty collection id means the computer has no collection, and that case is raised
            // as a plain Exception.
            if (computer.CollectionId == Guid.Empty)
            {
                throw new Exception($"Computer \"{computer.Name}\" does not belong to any collection.");
            }

            environmentManager.Repository.ResetMaintenance(computer.CollectionId);
        }
    }
}
