using System;
using AutomationMachine.Data.Domain.Models;

namespace AutomationMachine.Data.Domain.Persistence
{
    /// <summary>
    /// The objects of one environment.
    /// </summary>
    public interface IAMRepository
    {
        Environment GetEnvironment();

        AmComputer GetComputer(Guid computerId);
    }
}
