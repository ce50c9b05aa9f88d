using System;

namespace AutomationMachine.Data.Domain.Persistence
{
    public interface IEnvironmentManager
    {
        IAMRepository Repository { get; }
    }

    public interface IDataManagerContainer
    {
        IEnvironmentManager GetById(Guid environmentId);

        IAmDtapRepository GetEnvironmentsRepository();
    }
}
