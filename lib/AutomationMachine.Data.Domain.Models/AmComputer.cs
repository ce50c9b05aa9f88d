/*
 * Holds the record of a managed computer and the status shapes shown for it. AmComputer gets a
 * fresh id from NewAmComputer. It is loaded and saved through the data-manager repository of its
 * environment, and Save inserts or updates depending on whether its id is already stored.
 * DashboardComputer, ComputerStatus and the small status types only carry values, and their Status
 * and Errors start non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.Domain.Models
{
    /// <summary>
    /// A computer that AM manages in an environment.
    /// </summary>
    public class AmComputer
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid CollectionId { get; set; }

        public Guid EnvironmentId { get; set; }

        /// <summary>
        /// Only Id and EnvironmentId are set; Name and CollectionId stay empty until assigned.
        /// </summary>
        public static AmComputer NewAmComputer(Guid environmentId)
        {
            return new AmComputer { Id = Guid.NewGuid(), EnvironmentId = environmentId };
        }

        /// <summary>
        /// Returns null when the environment has no repository or the repository has no computer
        /// with that id.
        /// </summary>
        public static AmComputer GetComputer(Guid computerId, Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)?.GetComputer(computerId);
        }

        /// <summary>
        /// The name by which the computer is reached on the network.
        /// </summary>
        public string GetHostName()
        {
            return Name;
        }

        /// <summary>
        /// The repository lookup by Id chooses between AddComputer and UpdateComputer, so a
        /// computer with an already stored Id is updated rather than added twice.
        /// </summary>
        public void Save()
        {
            var repository = AmRepository.GetDataManagerRepository(EnvironmentId);
            if (repository.GetComputer(Id) == null)
            {
                repository.AddComputer(this);
            }
            else
            {
                repository.UpdateComputer(this);
            }
        }
    }

    /// <summary>
    /// The status that the AM agent of a computer reports, kept in monitoring/systems/{computer id}/Status.xml.
    /// </summary>
    public class DashboardComputer
    {
        /// <summary>
        /// Status and Errors start as empty objects, so readers need no null check on a fresh
        /// instance.
        /// </summary>
        public DashboardStatus Status { get; set; } = new DashboardStatus();

        public List<DashboardError> Errors { get; set; } = new List<DashboardError>();
    }

    public class DashboardStatus
    {
        public string Value { get; set; } = string.Empty;
    }

    public class DashboardError
    {
        public string Value { get; set; }
    }

    public class ComputerStatus
    {
        public int ErrorsCount { get; set; }

        public DashboardStatus Status { get; set; } = new DashboardStatus();
    }

    public class MaintenanceStatus
    {
        public string Status { get; set; }
    }
}
