/*
 * Repository of one environment: its paths, its computers with their status and maintenance state,
 * and its collection names.
 */
using System;
using System.Collections.Generic;
using AutomationMachine.Data.Domain.Models;

namespace AutomationMachine.Data.Domain.Persistence
{
    /// <summary>
    /// The objects of one environment.
    /// </summary>
    public partial interface IAMRepository
    {
        Environment GetEnvironment();

        string GetEnvironmentPath();

        string GetCentralPath();

        /// <summary>
        /// DataPortalServer.Fetch treats a null result here as a computer that does not exist.
        /// </summary>
        AmComputer GetComputer(Guid computerId);

        List<AmComputer> GetAllComputers();

        void AddComputer(AmComputer computer);

        void UpdateComputer(AmComputer computer);

        void DeleteComputer(Guid computerId);

        ComputerStatus ReadComputerStatusOptimized(Guid computerId);

        DashboardComputer ReadComputerStatus(Guid computerId);

        MaintenanceStatus ReadComputerMaintenanceStatus(Guid collectionId, Guid computerId);

        void ResetMaintenance(Guid collectionId);

        string GetCollectionName(Guid collectionId);
    }
}
