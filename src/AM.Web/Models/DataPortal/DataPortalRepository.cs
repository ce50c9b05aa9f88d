/*
 * Implements IDataPortalService by forwarding every call to a DataPortalServer that each
 * repository instance creates itself. The synchronous methods pass straight through. The two async
 * methods parse request.Id as a Guid and create an AmProgress under that Guid. They subscribe its
 * ProgressChanged event so that progress is pushed as JSON to the SignalR group with the same
 * name, and they start the work through the progress task manager under that Guid. Clients
 * therefore need to join the group named after the request Id to receive updates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AM.Web.Hubs;
using AM.Web.Services;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data.BusinessObjects.Server;
using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
using AutomationMachine.Data.BusinessObjects.Server.Shared;
using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace AM.Web.Models.DataPortal {
  public class DataPortalRepository : IDataPortalService {
    private readonly IHubContext<ProgressHub> _hubContext;
    private IProgressTaskManager ProgressTaskManager { get; }
    /// <summary>
    /// Created inline rather than injected, so each repository holds its own server.
    /// </summary>
    private readonly IDataPortalServer _dataPortalServer = new DataPortalServer();

    public DataPortalRepository(IHubContext<ProgressHub> hubContext, IProgressTaskManager progressTaskManager) {
      _hubContext = hubContext;
      ProgressTaskManager = progressTaskManager;
    }

    public DataPortalResult Fetch(DataPortalRequest req) {
      return _dataPortalServer.Fetch(req);
    }

    public void Insert(DataPortalRequest req) {
      _dataPortalServer.Insert(req);
    }

    public void Update(DataPortalRequest req) {
      _dataPortalServer.Update(req);
    }

    public void Delete(DataPortalRequest req) {
      _dataPortalServer.Delete(req);
    }

    public void Execute(DataPortalRequest req) {
      _dataPortalServer.Execute(req);
    }

    public async Task<ProgressTask> ExecuteAsync(DataPortalRequest request) {
      // new Guid throws if request.Id is null or is not a valid GUID string.
      var progress = new AmProgress(new Guid(request.Id));
      progress.ProgressChanged += ProgressOnProgressChanged;
      // A default token is never cancelled, so this path offers no way to cancel the work.
      var cancellationToken = default(CancellationToken);
      return await ProgressTaskManager.StartTask(new Guid(request.Id),
        () => _dataPortalServer.ExecuteAsync(request, progress, cancellationToken),
        new AmTaskResult<DataPortalActionResponse>());
    }

    /// <summary>
    /// Events whose sender is not an AmProgress are ignored.
    /// </summary>
    private void ProgressOnProgressChanged(object sender, IProgressInfo progressInfo) {
      var amProgress = sender as AmProgress;
      if (amProgress != null) {
        var jsonString = JsonConvert.SerializeObject(progressInfo);
        // Wait blocks the thread that raised the event until the send finishes. A failed send
        // surfaces here as an AggregateException.
        _hubContext.Clients.Group(amProgress.Id.ToString()).SendAsync("SendProgress", jsonString).Wait();
      }
    }

    public DataPortalActionResponse SendRequest(DataPortalRequest req) {
      return _dataPortalServer.SendRequest(req);
    }

    /// <summary>
    /// Works the same way as ExecuteAsync, but runs SendRequestAsync on the server.
    /// </summary>
    public async Task<ProgressTask> SendRequestAsync(DataPortalRequest request) {
      var progress = new AmProgress(new Guid(request.Id));
      progress.ProgressChanged += ProgressOnProgressChanged;
      var cancellationToken = default(CancellationToken);
      return await ProgressTaskManager.StartTask<DataPortalActionResponse>(new Guid(request.Id),
        () => _dataPortalServer.SendRequestAsync(request, progress, cancellationToken),
        new AmTaskResult<DataPortalActionResponse>());
    }
  }
}
