using AM.Reporting.AppUsage.Types.Common;

namespace AM.Reporting.AppUsage.Server.Interfaces
{
    /// <summary>
    /// Receives the application usage that the AM agents upload.
    /// </summary>
    public interface IAppUsageServer
    {
        void Receive(AppUsagesModel appUsages);
    }
}
