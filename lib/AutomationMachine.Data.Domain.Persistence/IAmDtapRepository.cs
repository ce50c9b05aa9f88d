using System.Collections.Generic;
using AutomationMachine.Data.Domain.Models.Environment;

namespace AutomationMachine.Data.Domain.Persistence
{
    /// <summary>
    /// The tenants (DTAP chains) with their environments.
    /// </summary>
    public interface IAmDtapRepository
    {
        IEnumerable<AmEnvironment> GetAllEnvironments(bool includeTemplates = true);
    }
}
