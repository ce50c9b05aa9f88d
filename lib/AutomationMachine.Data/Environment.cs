/*
 * Holds an environment's identity and computers. EnvironmentDataManager loads every environment
 * that the DTAP repository lists, each through its own data-manager repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data
{
    /// <summary>
    /// The object graph of one environment.
    /// </summary>
    public partial class Environment
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<AmComputer> Computers { get; set; } = new List<AmComputer>();
    }

    public class EnvironmentDataManager
    {
        public IEnumerable<Environment> Environments
        {
            get
            {
                // Environments whose repository or environment object is null are dropped, and
                // ToList builds a new list on every read of the property.
                return AmRepository.GetDtapRepository().GetAllEnvironments()
                                   .Select(e => AmRepository.GetDataManagerRepository(e.Id)?.GetEnvironment())
                                   .Where(e => e != null)
                                   .ToList();
            }
        }
    }
}
