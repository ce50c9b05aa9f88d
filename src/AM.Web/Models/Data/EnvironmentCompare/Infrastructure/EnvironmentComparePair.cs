/*
 * Holds the source and target data stores of one comparison, loads them and checks that their
 * versions match. GatherData must run before ValidateComparison, because a remote store only has
 * its environment after it has loaded. Whether a side is remote is read from each store's
 * EnvironmentKey.
 */
using AM.Web.Models.Data.EnvironmentCompare.Values;
using System;
using System.Threading.Tasks;
using AM.Web.Utilities.Startup.Authorization;

namespace AM.Web.Models.Data.EnvironmentCompare.Infrastructure
{
    public class EnvironmentComparePair
    {
        private const string EnvironmentVersionMismatchMessage = "Environment versions do not match.";

        public IEnvironmentCompareDataStore Source { get; set; }
        public IEnvironmentCompareDataStore Target { get; set; }

        public async Task GatherData(AmAuthorizationContext authorizationContext)
        {
            // A user name is required as soon as either side is remote; two local stores skip this
            // check and accept a context without one.
            if (Source.EnvironmentKey.Remote || Target.EnvironmentKey.Remote)
            {
                if (string.IsNullOrEmpty(authorizationContext.UserName))
                {
                    throw new InvalidOperationException(
                        "Must provide username when comparing remote environments.");
                }
            }

            // Source loads fully before target starts, and if the source throws, the target is
            // never loaded.
            await Source.GatherData(authorizationContext);
            await Target.GatherData(authorizationContext);
        }

        public void ValidateComparison()
        {
            var sourceEnvironment = Source.GetEnvironment();
            var targetEnvironment = Target.GetEnvironment();
            // Only the two environments' Version values are compared; any difference stops the
            // comparison with an exception instead of producing a result.
            if (sourceEnvironment.Version != targetEnvironment.Version)
            {
                throw new InvalidOperationException(EnvironmentVersionMismatchMessage);
            }
        }
    }
}
