/*
 * Declares how environment managers, each exposing a repository, are registered and then looked
 * up, either as the current one or by environment id.
 */
using System;

namespace AutomationMachine.Data.Domain.Persistence
{
    public interface IEnvironmentManager
    {
        IAMRepository Repository { get; }
    }

    public interface IDataManagerContainer
    {
        IEnvironmentManager Current { get; }

        IEnvironmentManager GetById(Guid environmentId);

        IAmDtapRepository GetEnvironmentsRepository();

        void Register(IEnvironmentManager manager);
    }
}
