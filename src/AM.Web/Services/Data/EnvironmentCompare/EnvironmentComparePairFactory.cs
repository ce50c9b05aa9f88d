/*
 * Turns a compare request into an EnvironmentComparePair. It copies the Id and AmServerId of the
 * request's source and target keys into fresh EnvironmentCompareKey objects and gives each side
 * its own data store. The key's Local flag decides whether that side reads through a local store
 * or through a remote one built on the server configuration service.
 */
using System;
using AM.Web.Models.Data.EnvironmentCompare.Infrastructure;
using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Services.Configuration;

namespace AM.Web.Services.Data.EnvironmentCompare
{
	public class EnvironmentComparePairFactory : IEnvironmentComparePairFactory
	{
		private readonly IAmServerConfigurationService _remoteServerConfigurationService;

		public EnvironmentComparePairFactory(IAmServerConfigurationService remoteServerConfigurationService)
		{
			_remoteServerConfigurationService = remoteServerConfigurationService;
		}

		public EnvironmentComparePair Create(RemoteEnvironmentCompareRequest remoteEnvironmentCompareRequest)
		{
			// A null request fails with ArgumentNullException before either store is built.
			if(remoteEnvironmentCompareRequest == null)
			{
				throw new ArgumentNullException(nameof(remoteEnvironmentCompareRequest));
			}

			var sourceEnvironmentKey = new EnvironmentCompareKey
			{
				Id = remoteEnvironmentCompareRequest.SourceEnvironmentKey.Id,
				AmServerId = remoteEnvironmentCompareRequest.SourceEnvironmentKey.AmServerId
			};

			var targetEnvironmentKey = new EnvironmentCompareKey
			{
				Id = remoteEnvironmentCompareRequest.TargetEnvironmentKey.Id,
				AmServerId = remoteEnvironmentCompareRequest.TargetEnvironmentKey.AmServerId
			};

			return new EnvironmentComparePair
			{
				Source = CreateEnvironmentCompareDataStore(sourceEnvironmentKey),
				Target = CreateEnvironmentCompareDataStore(targetEnvironmentKey)
			};
		}

		private IEnvironmentCompareDataStore CreateEnvironmentCompareDataStore(EnvironmentCompareKey environmentKey)
		{
			// Only the remote store receives the configuration service.
			return environmentKey.Local ? new LocalEnvironmentCompareDataStore {EnvironmentKey = environmentKey} : new RemoteEnvironmentCompareDataStore(_remoteServerConfigurationService) {EnvironmentKey = environmentKey};
		}
	}
}
