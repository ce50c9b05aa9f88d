/*
 * Builds paths to the local database files inside the install folder read from the registry, and
 * reports whether the running assembly is a beta build.
 */
using System.IO;
using System.Reflection;
namespace AM.Web.Utilities
{
    public class ConfigurationUtilities
    {
        public static string GetDatabasePath()
        {
            return Path.Combine(AmRegistry.GetCentralPath(), DataFilePath.AMDatabaseDirectory);
        }

        public static string GetUsersDatabasePath()
        {
            return Path.Combine(GetDatabasePath(), DataFilePath.AMDatabaseName);
        }

        public static string GetReportingDatabasePath()
        {
            // Unlike the other two paths, this one is returned as a "Data Source=..." connection
            // string, not a bare file path.
            return $"Data Source={Path.Combine(GetDatabasePath(), DataFilePath.AMUsageReportDatabaseName)}";
        }

        public static bool IsBeta()
        {
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

            // An odd minor version means beta: version 4.3 gives true and 4.2 gives false.
            return (assemblyVersion.Minor % 2) != 0;
        }
    }
}
