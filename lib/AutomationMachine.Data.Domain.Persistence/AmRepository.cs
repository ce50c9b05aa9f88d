/*
 * Finds repositories through ApplicationContext.Current: the data-manager repository of one
 * environment, null when the container or the environment is absent, and the IAmDtapRepository
 * context.
 */
using System;
using AutomationMachine.Data.BusinessObjects.Dependencies;

namespace AutomationMachine.Data.Domain.Persistence
{
    public static class AmRepository
    {
        public static IAMRepository GetDataManagerRepository(Guid environmentId)
        {
            return ApplicationContext.Current.GetContext<IDataManagerContainer>()?.GetById(environmentId)?.Repository;
        }

        public static IAmDtapRepository GetDtapRepository()
        {
            return ApplicationContext.Current.GetContext<IAmDtapRepository>();
        }
    }
}
