using AM.Web.Models.Imaging.PartialObjects;
using AM.Web.Models.Sccm;
using AM.Web.Models.Utilities;

namespace AM.Web.Services.Sccm
{
    /// <summary>
    /// Reads the programs of an SCCM server and turns them into AM packages
    /// </summary>
    public interface ISccmConversionService
    {
        /// <summary>
        /// Uses the collection's variables, or the environment's plugin variables when no
        /// collection is given.
        /// </summary>
        SccmConnectionInfo GetServerConnectionInfo(CollectionIdentifier collectionIdentifier);

        /// <summary>
        /// By default, programs whose adapted name matches an existing package are left out.
        /// </summary>
        SccmProgramsModel GetSccmPackages(SccmProgramsQuerySettings programQuerySettings, bool excludeExistingSccmPackages = true);

        AmVariablesContainerModel ConvertSccmProgramToAmPackage(RootedSccmProgramModel rootedSccmPackageModel);
    }
}
