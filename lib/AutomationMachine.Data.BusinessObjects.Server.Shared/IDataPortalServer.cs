/*
 * Contracts through which clients reach the server's data store. IDataPortalServer fetches, saves,
 * deletes and runs commands given a DataPortalRequest. IDataPortalCommand is what a request
 * carries when it is to be run on the server.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
using AutomationMachine.Data.Threading;

namespace AutomationMachine.Data.BusinessObjects.Server.Shared
{
    public interface IDataPortalServer
    {
        DataPortalResult Fetch(DataPortalRequest request);

        void Insert(DataPortalRequest request);

        void Update(DataPortalRequest request);

        void Delete(DataPortalRequest request);

        void Execute(DataPortalRequest request);

        Task ExecuteAsync(DataPortalRequest request, IProgress<IProgressInfo> progress, CancellationToken cancellationToken);

        DataPortalActionResponse SendRequest(DataPortalRequest request);

        Task<DataPortalActionResponse> SendRequestAsync(DataPortalRequest request, IProgress<IProgressInfo> progress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A command that the data portal runs on the server for a client.
    /// </summary>
    public interface IDataPortalCommand
    {
        /// <summary>
        /// Runs against the given environment, and the returned object becomes the response's
        /// result. Callers may pass null progress and an uncancellable token.
        /// </summary>
        Task<object> Run(Guid environmentId, IProgress<IProgressInfo> progress, CancellationToken cancellationToken);
    }
}
