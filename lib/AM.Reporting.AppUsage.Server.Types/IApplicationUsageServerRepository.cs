/*
 * Contract for the store of raw usage records. Add writes an upload already placed under its
 * tenant and environment, and the Get methods read tenants, environments and usage records by
 * tenant id or environment ids, optionally within a date range. It is IDisposable, so whoever
 * creates an instance must dispose it.
 */
using System;
using System.Collections.Generic;
using AM.Reporting.AppUsage.Types.Common;
using AM.Reporting.AppUsage.Types.Common.Server;

namespace AM.Reporting.AppUsage.Server.Types
{
    /// <summary>
    /// The raw application usage of ApplicationUsage.db.
    /// </summary>
    public interface IApplicationUsageServerRepository : IDisposable
    {
        void Add(AppUsageServersideModel serverSideModel);

        DtapDbModel GetDtap(string dtapId);

        EnvironmentDbModel GetEnvironment(string environmentId);

        List<AppUsageModel> GetUsages(string dtapId, DateTime fromDate, DateTime toDate);

        List<AppUsageModel> GetUsages(List<string> environmentIds, DateTime fromDate, DateTime toDate);

        List<AppUsageModel> GetUsages(string dtapId);

        DateTime GetFirstUsageDate();
    }
}
