/*
 * Enumeration and view-model types for environment comparison and tenant environment reports.
 * ObjectType tags the kind of entity that a compare node or move request refers to.
 * TenantEnvironmentsReport pairs an EnvironmentChainModel, which holds one
 * EnvironmentsComparisonMetadata summary for each of four stages, with a flat table of tenant
 * objects. None of these types compute anything; other code fills them.
 */
using System;
using System.Collections.Generic;
using AM.Data.Manager.Changes.Models;
using AM.Web.Controllers.Api;
using AM.Web.Services.Data.ChangeManagement;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;

namespace AM.Web.Models.Data.EnvironmentCompare
{
    public enum ObjectType
    {
        /// <summary>
        /// Unknown is the first member, so it is the value of any ObjectType field or property that
        /// is never set.
        /// </summary>
        Unknown,
        Package,
        Collection,
        Layer,
        PackageCategory
    }

    public class ObjectInfo
    {
        /// <summary>
        /// Version starts as a fresh AMVersion rather than null, so code can call IsEmpty on it
        /// without a null check; CompareObject.ResolveCompareStates does exactly that.
        /// </summary>
        public ObjectInfo()
        {
            Version = new AutomationMachine.Data.Types.AMVersion();
        }

        public string Name { get; set; }
        public AutomationMachine.Data.Types.AMVersion Version { get; set; }
        public bool Locked { get; set; }
    }

    public class TenantEnvironmentsReport
    {
        public EnvironmentChainModel EnvironmentChainModel { get; set; }

        public DashboardTableModel TableModel { get; set; }
    }

    public class DashboardTableModel
    {
        /// <summary>
        /// Not initialised, so the list is null until assigned.
        /// </summary>
        public List<TenantObjectModel> TableElements { get; set; }
    }

    public class TenantObjectModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public string Change { get; set; }
        public string LastChange { get; set; }
        public Guid EnvironmentId { get; set; }
        public ItemStatus Status { get; set; }
    }


    public class EnvironmentsComparisonMetadata
    {
        public int DifferencesCount { get; set; }
        public int TotalItemsCount { get; set; }
        public int ObjectsMissing { get; set; }

        public EnvironmentType Type { get; set; }

        public bool EnvironmentIsMissing { get; set; }
    }

    public class EnvironmentChainModel
    {
        public EnvironmentsComparisonMetadata Development { get; set; }
        public EnvironmentsComparisonMetadata Test { get; set; }
        public EnvironmentsComparisonMetadata Acceptance { get; set; }
        public EnvironmentsComparisonMetadata Production { get; set; }
    }

    public class TenantReportRequestModel
    {
        public string TenantId { get; set; }

    }

}
