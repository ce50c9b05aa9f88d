/*
 * Builds an environment's weekly change series: the data store's change records are counted in
 * each of the last twelve Monday-based UTC weeks, oldest first and the current week last. An
 * environment whose repository lookup returns null yields twelve zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Data.Auditing.Charts
{
    using AM.Data.Auditing.Charts.Models;

    public interface IEnvironmentChangesChart
    {
        EnvironmentChartData GetChartData(string environmentId);
    }

    /// <summary>
    /// Counts the changes that the data store recorded in an environment, per week.
    /// </summary>
    public class EnvironmentChangesChart : IEnvironmentChangesChart
    {
        private const int Weeks = 12;

        public EnvironmentChartData GetChartData(string environmentId)
        {
            var changes = AmRepository.GetDataManagerRepository(environmentId.ParseGuid())?.GetChanges().ToList() ?? new List<ChangeRecord>();
            // Start of this week: adding six to DayOfWeek modulo seven makes Monday 0, so a Sunday
            // steps back six days and a Wednesday two, to Monday midnight UTC.
            var thisWeek = DateTime.UtcNow.Date.AddDays(-(((int)DateTime.UtcNow.DayOfWeek + 6) % 7));
            return new EnvironmentChartData
            {
                Changes = Enumerable.Range(0, Weeks).Reverse()
                                    .Select(w => thisWeek.AddDays(-7 * w))
                                    .Select(start => changes.Count(c => c.Date >= start && c.Date < start.AddDays(7)))
                                    .ToList()
            };
        }
    }
}
