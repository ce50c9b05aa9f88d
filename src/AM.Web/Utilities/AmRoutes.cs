/*
 * Collects the relative URL routes the web app uses for its data and remote APIs. Each remote
 * route property rebuilds its string from the ApiRemote prefix whenever it is read. The data
 * routes take environment and entity GUIDs and insert them as path segments under ApiData.
 */
namespace AM.Web.Utilities
{
    using System;

    /// <summary>
    /// Contains routes for controllers
    /// </summary>
    public static class AmRoutes
    {
        /// <summary>
        /// Prefix for the per-environment data routes built by the Get methods below.
        /// </summary>
        public const string ApiData = "api/data";

        /// <summary>
        /// Every Remote...Action property interpolates this prefix, so changing it moves all of
        /// them together.
        /// </summary>
        public const string ApiRemote = "api/remote";
        public static string RemoteCompareDetailsAction => $"{ApiRemote}/compare";
        public static string RemoteEnvironmentsAction => $"{ApiRemote}/environments";
        public static string RemoteTenantsAction => $"{ApiRemote}/tenants";
        public static string RemoteExportAction => $"{ApiRemote}/export";
        public static string RemoteDownloadAction => $"{ApiRemote}/download";
        public static string RemoteCheckForLockAction => $"{ApiRemote}/checkiflocked";

        public static string RemoteCollectionVariablesAction =>
            $"{ApiRemote}/collection/variables";

        public static string RemoteLayerVariablesAction => $"{ApiRemote}/layer/variables";
        public static string RemotePackageVariablesAction => $"{ApiRemote}/package/variables";
        public static string RemoteMergeVariablesAction => $"{ApiRemote}/variables/merge";
        public static string RemoteDeleteTempFileAction => $"{ApiRemote}/temp/delete";


        /// <summary>
        /// Example: environment and package GUIDs give
        /// "api/data/environments/{environmentId}/packages/{packageId}". Each Guid is written in
        /// its default lowercase hyphenated form.
        /// </summary>
        public static string GetEnvironmentPackage(Guid environmentId, Guid packageId)
        {
            return $"{ApiData}/environments/{environmentId}/packages/{packageId}";
        }

        public static string GetEnvironmentLayer(Guid environmentId, Guid layerId)
        {
            return $"{ApiData}/environments/{environmentId}/layers/{layerId}";
        }

        public static string GetEnvironmentCollection(Guid environmentId, Guid collectionId)
        {
            return $"{ApiData}/environments/{environmentId}/collections/{collectionId}";
        }
    }
}
