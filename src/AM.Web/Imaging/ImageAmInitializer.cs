/*
 * Runs Initialize-AM.ps1 from the environment path on a freshly created image VM through
 * PowerShell, under the collection's service account. It then polls until the computer reports
 * that sealing finished, reports an error, or the VM powers off. Progress is broadcast through the
 * reporter, keyed by the task id, and script output goes to an injected write handler. Failed
 * attempts are retried up to 30 times, 3 seconds apart. A finally block finishes the ProgressTask
 * and hands it to the injected completion handler.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AM.Web.Models.Imaging;
using AM.Web.Services.Hypervisors;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Domain.Powershell;
using AutomationMachine.Data.Threading;
using AutomationMachine.Hypervisor.Entities;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities.Events;
using Microsoft.Extensions.Logging;
using ConnectionInfo = AutomationMachine.Hypervisor.Entities.ConnectionInfo;

namespace AM.Web.Imaging
{
    /// <summary>
    /// responsible for initializing Automation Machine on the image after an image has been created
    /// </summary>
    public class ImageAmInitializer
    {
        private const string InitializeAmScriptFile = "Initialize-AM.ps1";
        private readonly ImageCreationPluginVariablesHandler _variablesHandler;
        private readonly IHypervisorService _hypervisorService;
        private readonly ConnectionInfo _connectionInfo;
        private readonly ProgressReporter _progressReporter;
        private readonly ILogger _logger;
        /// <summary>
        /// Attached to the host UI's OnWrite only for the run and detached again in the finally
        /// block.
        /// </summary>
        private readonly EventHandler<PoshWriteEventArgs> _psUserInterfaceOnWriteHandler;
        private readonly EventHandler<AmTaskCompletedEventArgs> _progressTaskManagerOnTaskCompleted;

        public ImageAmInitializer(IHypervisorService hypervisorService,
            ImageCreationPluginVariablesHandler variablesHandler,
            ConnectionInfo connectionInfo,
            ProgressReporter progressReporter,
            ILogger logger,
            EventHandler<PoshWriteEventArgs> psUserInterfaceOnWriteHandler,
            EventHandler<AmTaskCompletedEventArgs> progressTaskManagerOnTaskCompleted)
        {
            _variablesHandler = variablesHandler;
            _hypervisorService = hypervisorService;
            _connectionInfo = connectionInfo;
            _progressReporter = progressReporter;
            _logger = logger;
            _psUserInterfaceOnWriteHandler = psUserInterfaceOnWriteHandler;
            _progressTaskManagerOnTaskCompleted = progressTaskManagerOnTaskCompleted;
        }

        /// <summary>
        /// vmName is the PowerShell target, computerName is the name looked up on the hypervisor,
        /// and imageCreationModel.ComputerId is the record whose status is read. Only exceptions
        /// cause a retry; any status that ends polling also ends the outer loop.
        /// </summary>
        public async Task InitializeAm(ImageCreationModel imageCreationModel, string vmName, string computerName, Guid taskId)
        {
            var task = new ProgressTask(taskId)
            {
                MainTaskId = imageCreationModel.TaskId
            };

            _progressReporter.BroadcastProgressInfo(new ProgressInfo()
            {
                Progress = 0,
                Text = "Initializing AM",
                TaskId = taskId,
                StartingTime = DateTime.UtcNow
            }, taskId.ToString());
            
            //initialize the vm specific context
            var userInterface = new AMPSHostDefaultUI
            {
                TaskId = taskId.ToString(),
                TaskName = "Initializing AM"
            };

            try
            {
                var environmentPath = AmRepository.GetDataManagerRepository(imageCreationModel.EnvironmentId)
                    .GetEnvironmentPath();

                // The call operator with a quoted path keeps environment paths that contain spaces
                // intact; the switch is appended outside the quotes.
                var path = "& \"" + System.IO.Path.Combine(environmentPath, InitializeAmScriptFile) + "\" -ImageManagementDeployment";

                var collection = AmCollection.GetCollection(imageCreationModel.CollectionId, imageCreationModel.EnvironmentId);
                var serviceAccount = _variablesHandler.GetServiceAccount(collection);

                userInterface.OnWrite += _psUserInterfaceOnWriteHandler;
                var host = new AMPSHost(userInterface, "CustomPSHost");
                
                var initializeAmCommand = new AMRunPowershellCommand(serviceAccount, vmName, path, host)
                {
                    ThrowOnError = true
                };

                // count rises before each Execute, so the 30th failing attempt sees count ==
                // maxCount and rethrows instead of sleeping and retrying.
                int count = 0;
                int maxCount = 30;
                bool retry = true;
                while (retry)
                {
                    _progressReporter.BroadcastProgressInfo(new ProgressInfo
                    {
                        Completed = false,
                        Details = "Initializing AM runtime on vm...",
                        Progress = 0,
                        TaskId = taskId
                    }, taskId.ToString());

                    try
                    {
                        count++;
                        await initializeAmCommand.Execute(); //run powershell

                        // These seed values give the poll condition something to test before the
                        // first real status read and power-state query.
                        var computerStatus = new DashboardComputer();
                        var vmPowerState = VirtualMachinePowerState.PoweredOn;
                        // Status text is matched exactly against "Finished sealing image" or by an
                        // "Error" prefix. Thread.Sleep blocks the thread between polls even though
                        // the method is async.
                        while (computerStatus.Status.Value != "Finished sealing image" && !computerStatus.Status.Value.StartsWith("Error") && vmPowerState != VirtualMachinePowerState.PoweredOff)
                        {
                            Thread.Sleep(3000);
                            // A failed lookup yields -1, which is never PoweredOff, so a
                            // hypervisor error keeps polling instead of ending it.
                            vmPowerState = await GetVirtualMachinePowerState(computerName);
                            computerStatus = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(imageCreationModel.EnvironmentId).Repository
                                .ReadComputerStatus(imageCreationModel.ComputerId);

                            _progressReporter.BroadcastProgressInfo(new ProgressInfo
                            {
                                Completed = false,
                                Details = computerStatus.Status.Value,
                                Progress = 0
                            }, taskId.ToString());
                        }

                        // A VM that is powered off counts as success even without the sealing
                        // status; the method waits one minute before reporting completion.
                        if (computerStatus.Status.Value == "Finished sealing image" || vmPowerState == VirtualMachinePowerState.PoweredOff)
                        {
                            await Task.Delay(60 * 1000);
                            _progressReporter.BroadcastProgressInfo(new ProgressInfo
                            {
                                Completed = true,
                                Details = computerStatus.Status.Value,
                                Progress = 100,
                                TaskId = taskId
                            }, taskId.ToString());

                            retry = false;
                            task.Result = new AmTaskResult
                            {
                                ResultType = AmTaskResultType.Success
                            };
                        }

                        // This is checked after the success branch rather than instead of it.
                        // Example: if the VM is off and the status begins with "Error", the
                        // Success result is replaced by an Error result carrying the first error's
                        // text and the attempt count.
                        if (computerStatus.Status.Value.StartsWith("Error"))
                        {
                            _progressReporter.BroadcastProgressInfo(new ProgressInfo
                            {
                                Completed = true,
                                Details = computerStatus.Errors.FirstOrDefault().Value + " coming from progress info. count: " + count,
                                Progress = 100,
                                TaskId = taskId
                            }, taskId.ToString());
                            retry = false;
                            task.Result = new AmTaskResult
                            {
                                Message = computerStatus.Errors.FirstOrDefault().Value + " coming from task result. count: " + count,
                                ResultType = AmTaskResultType.Error
                            };
                        }

                    }
                    catch (Exception e)
                    {
                        // Failures from Execute, from status reads or from the poll loop all land
                        // here. Below the limit, the loop sleeps 3 seconds and reruns the whole
                        // script.
                        _logger.LogError(e.Message);

                        if (count >= maxCount)
                        {
                            _progressReporter.BroadcastProgressInfo(new ProgressInfo
                            {
                                Completed = false,
                                Details = "Error while initializing vm: " + e.Message,
                                Progress = 100,
                                TaskId = taskId
                            }, taskId.ToString());
                            
                            // The rethrow reaches the outer catch, which records an Error result
                            // and rethrows again to the caller.
                            throw;
                        }

                        Thread.Sleep(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                // Also covers failures before the retry loop, such as resolving the environment
                // path, the collection or the service account.
                task.Result = new AmTaskResult
                {
                    Message = ex.Message,
                    ResultType = AmTaskResultType.Error
                };
                throw;
            }
            finally
            {
                // Runs on success and on failure alike, so the handler is always detached and
                // completion is always raised, with this instance as the sender.
                userInterface.OnWrite -= _psUserInterfaceOnWriteHandler;
                task.Finish();
                _progressTaskManagerOnTaskCompleted.Invoke(this, new AmTaskCompletedEventArgs
                {
                    Task = task
                });
            }
        }
        
        /// <summary>
        /// Returns the hypervisor's power state for the named VM. If the query throws, the error is
        /// logged and the out-of-range value -1 is returned, so callers never see an exception from
        /// this method.
        /// </summary>
        private async Task<VirtualMachinePowerState> GetVirtualMachinePowerState(string name)
        {
            var state = (VirtualMachinePowerState) (-1);

            try
            {
                state = await _hypervisorService.GetVirtualMachinePowerState(_connectionInfo, name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"{ex.Message}");
            }

            return state;
        }
    }
}
