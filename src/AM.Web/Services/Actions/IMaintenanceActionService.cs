/*
 * Synchronous contract for resetting maintenance on one computer, keyed by environment and
 * computer.
 */
using System;

namespace AM.Web.Services.Actions
{
    public interface IMaintenanceActionService
    {
        void ResetMaintenance(Guid environmentId, Guid computerId);
    }
}
