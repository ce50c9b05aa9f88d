/*
 * Runs a PowerShell script file kept in the environment's folder to join a virtual machine to an
 * Active Directory domain or to rename it, and reports progress for the sub-task along the way.
 * Each public operation broadcasts a 0% start and loads the collection and its credentials. It
 * then resolves the script path and opens a runspace on a custom host whose UI forwards writes to
 * the handler given at construction. Next it runs the script, calls the function it defines with
 * named parameters, and broadcasts a final 100% success or failure. A finally block detaches the
 * write handler, finishes the task and raises the completion handler.
 */
using System;
using System.Threading.Tasks;
using AM.Web.Models.Imaging;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Management.Infrastructure;
using AmPowerShell = System.Management.Automation.PowerShell;
using Runspace = System.Management.Automation.Runspaces.Runspace;
using Directory = System.IO.Directory;

namespace AM.Web.Imaging
{
    /// <summary>
    /// Holds the collaborators and the two handlers shared by both operations; each call builds its
    /// own progress task, UI and runspace, so calls share no per-run state.
    /// </summary>
    public class ActiveDirectoryHelper
    {
        private readonly ProgressReporter _progressReporter;
        /// <summary>
        /// Supplies the local administrator account and the domain configuration read from a
        /// collection's variables.
        /// </summary>
        private readonly ImageCreationPluginVariablesHandler _variablesHandler;
        private readonly ILogger _logger;
        /// <summary>
        /// Script file names are combined with the environment path; each file must define the
        /// function invoked later (Join-ComputerToAD or Rename-AMComputer).
        /// </summary>
        private const string JoinComputerToAdFile = "Join-AmComputerToAD.ps1";
        private const string RenameComputerFile = "Rename-AmComputer.ps1";

        /// <summary>
        /// The completion handler is invoked directly in each finally block, so callers pass a
        /// non-null one; the write handler is attached to each call's UI.
        /// </summary>
        public ActiveDirectoryHelper(ImageCreationPluginVariablesHandler variablesHandler, ProgressReporter progressReporter, ILogger logger, 
            EventHandler<PoshWriteEventArgs> psUserInterfaceOnWriteHandler, 
            EventHandler<AmTaskCompletedEventArgs> progressTaskManagerOnTaskCompleted)
        {
            _variablesHandler = variablesHandler;
            _progressReporter = progressReporter;
            _logger = logger;
            PsUserInterfaceOnWrite = psUserInterfaceOnWriteHandler;
            ProgressTaskManagerOnTaskCompleted = progressTaskManagerOnTaskCompleted;
        }

        /// <summary>
        /// Private events serve only as storage for the handlers passed to the constructor; nothing
        /// outside this class can subscribe to them.
        /// </summary>
        private event EventHandler<PoshWriteEventArgs> PsUserInterfaceOnWrite;
        private event EventHandler<AmTaskCompletedEventArgs> ProgressTaskManagerOnTaskCompleted;

        /// <summary>
        /// Joins the machine at vmIp under computerName, using the collection's local admin account
        /// and its domain settings; failures are rethrown after the task result is set to Error.
        /// </summary>
        public void JoinVirtualMachineToAd(ImageCreationModel imageCreationModel, string vmIp, string computerName, Guid taskId)
        {
            // Links this sub-task to the overall image creation task; its Result is filled on
            // either path and published by the completion event in finally.
            var mainTask = new ProgressTask(taskId) { MainTaskId = imageCreationModel.TaskId };

            // Start notice goes out before any work, so the progress channel keyed by the task id
            // shows the step even when the collection lookup fails.
            _progressReporter.BroadcastProgressInfo(
                new ProgressInfo
                {
                    Progress = 0,
                    Text = "Adding virtual machine to the Active Directory",
                    TaskId = taskId,
                    StartingTime = DateTime.UtcNow
                },
                taskId.ToString());

            // The task id and name on the UI let the write handler attribute script output to this
            // sub-task.
            var userInterface = new AMPSHostDefaultUI
            {
                TaskId = taskId.ToString(),
                TaskName = "Adding virtual machine to the Active Directory"
            };

            try
            {
                // Kept inside the try so a missing collection or bad configuration still yields an
                // Error result and a completion event.
                var collection = AmCollection.GetCollection(imageCreationModel.CollectionId, imageCreationModel.EnvironmentId);

                var localAdminCredentials = _variablesHandler.GetLocalAccountFromCollection(collection);
                var activeDirectoryConfiguration = _variablesHandler.GetAdConfigurationFromCollection(collection);

                var joinComputerToAdCommand = GetJoinComputerToAdCommand(imageCreationModel.EnvironmentId);

                // Subscribed before the host is built so all script output is forwarded; the
                // finally block detaches it again even on failure.
                userInterface.OnWrite += PsUserInterfaceOnWrite;

                var objHost = new AMPSHost(userInterface, "CustomPSHost");

                // The using block disposes the runspace when a call throws; the explicit Close is
                // reached only on success.
                using (Runspace remoteRunspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(objHost))
                {
                    remoteRunspace.Open();
                    remoteRunspace.CreatePipeline();

                    AmPowerShell powershell = AmPowerShell.Create();


                    powershell.Runspace = remoteRunspace;
                    powershell.AddScript(System.IO.File.ReadAllText(joinComputerToAdCommand));

                    // The first Invoke runs the script text so the function it defines exists in
                    // the runspace before the command is added by name.
                    powershell.Invoke();
                    // Parameters bind by name, so the script's function must declare exactly these
                    // parameter names.
                    powershell.AddCommand("Join-ComputerToAD");
                    powershell.AddParameter("ComputerIp", vmIp);
                    powershell.AddParameter("ComputerName", computerName);
                    powershell.AddParameter("LocalAdminName", localAdminCredentials.UserName);
                    powershell.AddParameter("LocalAdminPassword", localAdminCredentials.Password);
                    powershell.AddParameter("RootOu", activeDirectoryConfiguration.RootOu);
                    powershell.AddParameter("DomainFqdn", activeDirectoryConfiguration.DomainFqdn);
                    powershell.AddParameter("AdAccountName", activeDirectoryConfiguration.ServiceAccount);
                    powershell.AddParameter("AdAccountPassword", activeDirectoryConfiguration.ServiceAccountPassword);

                    // The inner catch broadcasts the failure details with the stack trace, then
                    // rethrows so the outer catch records the Error result.
                    try
                    {
                        var results = powershell.Invoke();
                        Console.WriteLine(results);
                        var message = $"{computerName} was joined to {activeDirectoryConfiguration.DomainFqdn} successfully";
                        _progressReporter.BroadcastProgressInfo(
                            new ProgressInfo
                            {
                                Completed = true,
                                Details = message,
                                Progress = 100,
                                TaskId = taskId
                            },
                            taskId.ToString());

                        mainTask.Result = new AmTaskResult
                        {
                            Message = message,
                            ResultType = AmTaskResultType.Success
                        };
                    }
                    catch (Exception e)
                    {
                        var errorMessage = $"Invoke error: {e.Message} / {e.StackTrace}";
                        _logger.LogError(errorMessage);

                        // Progress 100 with Completed false marks the step as ended but failed on
                        // the progress channel.
                        _progressReporter.BroadcastProgressInfo(
                            new ProgressInfo
                            {
                                Completed = false,
                                Details = $"Failed to join vm to domain: {errorMessage}",
                                Progress = 100,
                                TaskId = taskId
                            },
                            taskId.ToString());
                        throw;
                    }

                    remoteRunspace.Close();
                }
            }
            catch (Exception e)
            {
                // Reached for failures before invocation (collection lookup, script read, runspace
                // open) as well as those rethrown from the inner catch; only the exception message
                // is kept in the result.
                mainTask.Result = new AmTaskResult
                {
                    Message = e.Message,
                    ResultType = AmTaskResultType.Error
                };

                throw;
            }
            finally
            {
                // Order matters: detach output, finish the task, then hand it with its Result to
                // the completion handler.
                userInterface.OnWrite -= PsUserInterfaceOnWrite;
                mainTask.Finish();
                ProgressTaskManagerOnTaskCompleted.Invoke(this, new AmTaskCompletedEventArgs { Task = mainTask });
            }
        }

        /// <summary>
        /// Same flow as the join operation but without domain settings; only the local admin
        /// account is passed, and the new name is computerName.
        /// </summary>
        public void RenameVirtualMachine(ImageCreationModel imageCreationModel, string vmIp, string computerName, Guid taskId)
        {
            var mainTask = new ProgressTask(taskId) { MainTaskId = imageCreationModel.TaskId };

            _progressReporter.BroadcastProgressInfo(
                new ProgressInfo
                {
                    Progress = 0,
                    Text = "Renaming virtual machine",
                    TaskId = taskId,
                    StartingTime = DateTime.UtcNow
                },
                taskId.ToString());

            var userInterface = new AMPSHostDefaultUI
            {
                TaskId = taskId.ToString(),
                TaskName = "Renaming virtual machine"
            };

            try
            {
                var collection = AmCollection.GetCollection(imageCreationModel.CollectionId, imageCreationModel.EnvironmentId);

                var localAdminCredentials = _variablesHandler.GetLocalAccountFromCollection(collection);

                var renameComputerCommand = GetRenameComputerCommand(imageCreationModel.EnvironmentId);

                userInterface.OnWrite += PsUserInterfaceOnWrite;

                var objHost = new AMPSHost(userInterface, "CustomPSHost");

                using (Runspace remoteRunspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(objHost))
                {
                    remoteRunspace.Open();
                    remoteRunspace.CreatePipeline();

                    AmPowerShell powershell = AmPowerShell.Create();


                    powershell.Runspace = remoteRunspace;
                    powershell.AddScript(System.IO.File.ReadAllText(renameComputerCommand));

                    powershell.Invoke();
                    // Must match the function name defined in the rename script file.
                    powershell.AddCommand("Rename-AMComputer");
                    powershell.AddParameter("ComputerIp", vmIp);
                    powershell.AddParameter("ComputerName", computerName);
                    powershell.AddParameter("LocalAdminName", localAdminCredentials.UserName);
                    powershell.AddParameter("LocalAdminPassword", localAdminCredentials.Password);

                    try
                    {
                        var results = powershell.Invoke();
                        Console.WriteLine(results);
                        // For example computerName "IMG01" gives: Computer was renamed to "IMG01"
                        // successfully.
                        var message = $"Computer was renamed to \"{computerName}\" successfully";
                        _progressReporter.BroadcastProgressInfo(
                            new ProgressInfo
                            {
                                Completed = true,
                                Details = message,
                                Progress = 100,
                                TaskId = taskId
                            },
                            taskId.ToString());

                        mainTask.Result = new AmTaskResult
                        {
                            Message = message,
                            ResultType = AmTaskResultType.Success
                        };
                    }
                    catch (Exception e)
                    {
                        var errorMessage = $"Invoke error: {e.Message} / {e.StackTrace}";
                        _logger.LogError(errorMessage);

                        _progressReporter.BroadcastProgressInfo(
                            new ProgressInfo
                            {
                                Completed = false,
                                Details = $"Failed to rename VM: {errorMessage}",
                                Progress = 100,
                                TaskId = taskId

                            },
                            taskId.ToString());
                        throw;
                    }

                    remoteRunspace.Close();
                }
            }
            catch (Exception e)
            {
                mainTask.Result = new AmTaskResult
                {
                    Message = e.Message,
                    ResultType = AmTaskResultType.Error
                };
                throw;
            }
            finally
            {
                userInterface.OnWrite -= PsUserInterfaceOnWrite;
                mainTask.Finish();
                ProgressTaskManagerOnTaskCompleted.Invoke(this, new AmTaskCompletedEventArgs { Task = mainTask });
            }
        }

        /// <summary>
        /// Builds the full path of the join script inside the environment folder resolved from
        /// environmentId.
        /// </summary>
        private string GetJoinComputerToAdCommand(Guid environmentId)
        {
            var environmentPath = GetEnvironmentPath(environmentId);

            return System.IO.Path.Combine(environmentPath, JoinComputerToAdFile);
        }

        private string GetRenameComputerCommand(Guid environmentId)
        {
            var environmentPath = GetEnvironmentPath(environmentId);

            return System.IO.Path.Combine(environmentPath, RenameComputerFile);
        }

        /// <summary>
        /// Looks up the environment's data manager in the application context by id and asks its
        /// repository for the folder path; both script paths depend on it.
        /// </summary>
        private static string GetEnvironmentPath(Guid environmentId)
        {
            var dataManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId);
            return dataManager.Repository.GetEnvironmentPath();
        }

    }
}
