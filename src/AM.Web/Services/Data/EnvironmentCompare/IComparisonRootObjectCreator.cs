using System.Threading.Tasks;
using AM.Web.Models.Data.EnvironmentCompare.Utilities;

namespace AM.Web.Services.Data.EnvironmentCompare
{
    /// <summary>
    /// Creates a comparisonRootObject
    /// </summary>
    public interface IComparisonRootObjectCreator
    {
        /// <summary>
        /// Returns the comparisonRootObject
        /// </summary>
        Task<RootObject> GetRootObject();
    }
}
