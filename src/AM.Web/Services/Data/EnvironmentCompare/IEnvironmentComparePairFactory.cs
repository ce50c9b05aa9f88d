using AM.Web.Models.Data.EnvironmentCompare.Infrastructure;
using AM.Web.Models.Data.EnvironmentCompare.Values;

namespace AM.Web.Services.Data.EnvironmentCompare
{
    /// <summary>
    /// Factory for pair of compared objects
    /// </summary>
    public interface IEnvironmentComparePairFactory
    {
        /// <summary>
        /// Create a pair of collections/packages/layers
        /// </summary>
        /// <param name="request">Data for creation of pair of entities</param>
        EnvironmentComparePair Create(RemoteEnvironmentCompareRequest request);
    }
}
