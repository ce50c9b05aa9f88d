/*
 * Holds constant names for the registry key, the install path value, the database folder and the
 * database files. ConfigurationUtilities joins the folder and file names under the install path.
 */
namespace AM.Web.Utilities
{
    public class DataFilePath
    {
        /// <summary>
        /// AmRegistry.GetCentralPath writes this key and value name as literals, so the two must be
        /// changed together.
        /// </summary>
        public const string AMRegistryKeyRoot = @"HKEY_LOCAL_MACHINE\Software\Automation Machine";
        public const string AMRegistryKeyRootName = "Automation Machine";
        public const string AMInstallPathValue = "InstallPath";
        public const string AMDatabaseName = "users.db";
        public const string AMDatabaseDirectory = "db";
        public const string AMDemoDatabaseName = "Demo.db";
        public const string AMUsageReportDatabaseName = "UsageReporting.db";
        public const string AMSummaryDatabaseName = "ReportSummaries.db";
        public const string AMApplicationReportDatabaseName = "ApplicationUsage.db";
    }
}
