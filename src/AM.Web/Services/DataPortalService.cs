/*
 * Two contracts. One initializes a service for an environment given as a string id. The other
 * handles a DataPortalRequest through synchronous delete, execute, fetch, insert, update and send
 * operations, plus async execute and send that return a ProgressTask.
 */
using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
using AM.Web.Services.ProgressReporting;
using System.Threading.Tasks;

namespace AM.Web.Services
{
    public interface IDataPortalEnvironmentService
    {
        void Initialize(string environmentId);
    }

    public interface IDataPortalService
    {
        void Delete(DataPortalRequest req);
        void Execute(DataPortalRequest req);
        Task<ProgressTask> ExecuteAsync(DataPortalRequest req);
        DataPortalResult Fetch(DataPortalRequest req);
        void Insert(DataPortalRequest req);
        DataPortalActionResponse SendRequest(DataPortalRequest req);
        Task<ProgressTask> SendRequestAsync(DataPortalRequest req);
        void Update(DataPortalRequest req);
    }
}
