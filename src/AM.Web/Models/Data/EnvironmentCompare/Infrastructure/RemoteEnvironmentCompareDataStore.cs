/*
 * Comparison data store for an environment hosted on another server. GatherData finds the server
 * configured under EnvironmentKey.AmServerId, fetches a RemoteComparisonDto for the environment
 * over HTTP and keeps it in memory. Every getter then answers from that snapshot by searching in
 * memory. GatherData must therefore complete successfully before any getter is called, because
 * until then the snapshot field is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Web.Services.Configuration;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data.Domain.Models.Lightweight;
using Newtonsoft.Json;

namespace AM.Web.Models.Data.EnvironmentCompare.Infrastructure
{
    public class RemoteEnvironmentCompareDataStore : IEnvironmentCompareDataStore
    {
        private readonly IAmServerConfigurationService _remoteServerConfigurationService;

        /// <summary>
        /// Unlike in the local store, this key is not initialised, so it must be set before
        /// GatherData, which reads it first.
        /// </summary>
        public Values.EnvironmentCompareKey EnvironmentKey { get; set; }
        /// <summary>
        /// Snapshot from the last successful GatherData; a later successful call replaces it.
        /// </summary>
        private Values.RemoteComparisonDto _remoteComparisonDto;

        public RemoteEnvironmentCompareDataStore(IAmServerConfigurationService remoteServerConfigurationService)
        {
            _remoteServerConfigurationService = remoteServerConfigurationService;
        }

        public async Task GatherData(AmAuthorizationContext authorizationContext)
        {
            if (EnvironmentKey.Local)
            {
                throw new InvalidOperationException("Please use this for remote environments only.");
            }

            // Matches by Id among the servers returned by the configuration service; an unknown id
            // raises ArgumentException whose message is the name AmServerId.
            var remoteServer = _remoteServerConfigurationService.GetAmServers().
                FirstOrDefault(s => s.Id == EnvironmentKey.AmServerId);

            if (remoteServer == null)
            {
                throw new ArgumentException(nameof(Values.EnvironmentCompareKey.AmServerId));
            }

            // The token client is built from the caller's authorization context and disposed after
            // the single request.
            using (var httpClient = new TokenHttpClient(authorizationContext))
            {
                // The URL joins the server's Url, the remote compare route and the environment id
                // with slashes.
                var result = await httpClient.GetAsync(
                    $"{remoteServer.Url}/{AmRoutes.RemoteCompareDetailsAction}/{(EnvironmentKey.Id)}");

                if (result.IsSuccessStatusCode)
                {
                    var content = await result.Content.ReadAsStringAsync();
                    // Only a success status stores the deserialized snapshot; any other status
                    // throws InvalidOperationException with the status code and leaves any earlier
                    // snapshot in place.
                    _remoteComparisonDto = JsonConvert.DeserializeObject<Values.RemoteComparisonDto>(content);
                    return;
                }

                throw new InvalidOperationException(
                    $"Retrieving comparison details from {remoteServer.Uri} failed with status code {result.StatusCode}.");
            }
        }       
        
        public EnvironmentModel GetEnvironment()
        {
            return _remoteComparisonDto.Environment;
        }

        public AmLockableLightweightObject GetCollection(Guid id)
        {
            // Single-item lookups return null when no item has the id, and the list getters wrap
            // the deserialized lists as read-only.
            return _remoteComparisonDto.Collections.FirstOrDefault(c => c.Id == id);
        }

        public IEnumerable<AmLockableLightweightObject> GetCollections()
        {
            return _remoteComparisonDto.Collections.AsReadOnly();
        }

        public AmLockableLightweightObject GetLayer(Guid id)
        {
            return _remoteComparisonDto.Layers.FirstOrDefault(l => l.Id == id);
        }

        public IEnumerable<AmLockableLightweightObject> GetLayers()
        {
            return _remoteComparisonDto.Layers.AsReadOnly();
        }

        public AmLightweightObject GetPackageCategory(Guid id)
        {
            return _remoteComparisonDto.PackageCategories.FirstOrDefault(p => p.Id == id);
        }

        public AmLockableLightweightObject GetPackage(Guid id)
        {
            return _remoteComparisonDto.Packages.FirstOrDefault(p => p.Id == id);
        }

        public IEnumerable<AmLockableLightweightObject> GetPackages()
        {
            return _remoteComparisonDto.Packages.AsReadOnly();
        }

        public IEnumerable<AmLightweightObject> GetPackageCategories()
        {
            return _remoteComparisonDto.PackageCategories.AsReadOnly();
        }
    }
}
