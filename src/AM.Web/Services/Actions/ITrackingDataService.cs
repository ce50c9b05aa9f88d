/*
 * Contract for reading one computer's tracking data items and resetting them, both asynchronous
 * and keyed by environment and computer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutomationMachine.Data.Tracking;

namespace AM.Web.Services.Actions
{
    public interface ITrackingDataService
    {
        Task<IEnumerable<TrackingDataItem>> GetTrackingData(Guid environmentId, Guid computerId);
        /// <summary>
        /// Action and package identifiers arrive as string arrays rather than Guids.
        /// </summary>
        Task ResetTrackingData(Guid environmentId, Guid computerId, string[] actionIds, string[] packageIds);
    }
}
