/*
 * Adds a VM's IP address to this machine's WinRM TrustedHosts list. It does so by running a
 * PowerShell script through Invoke-Command on the local machine, under the hypervisor plugin's AD
 * service account credentials. Progress is broadcast before and after the script runs. A
 * ProgressTask gets a success or error result, is finished, and is raised through the completion
 * handler passed in, whether the call succeeds or throws. Failures are logged, broadcast and
 * rethrown to the caller.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Security;
using AM.Web.Services.ProgressReporting;
using Microsoft.Extensions.Logging;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Threading;
using AM.Web.Services.Imaging;
using AutomationMachine.PowerShellHost.Utilities;
using AM.Data.WellKnown;
using AutomationMachine.Data.BusinessObjects;
using AM.Web.Models.Imaging;

namespace AM.Web.Imaging
{
    public class TrustedHostsHelper
    {
        private readonly ProgressReporter _progressReporter;
        private readonly ILogger _logger;
        /// <summary>
        /// Set from the constructor argument and raised once per AddVmToTrustedHosts call, in its
        /// finally block.
        /// </summary>
        private event EventHandler<AmTaskCompletedEventArgs> ProgressTaskManagerOnTaskCompleted;

        public TrustedHostsHelper(ProgressReporter progressReporter, ILogger logger, EventHandler<AmTaskCompletedEventArgs> progressTaskManagerOnTaskCompleted)
        {
            _progressReporter = progressReporter;
            _logger = logger;
            ProgressTaskManagerOnTaskCompleted = progressTaskManagerOnTaskCompleted;
        }

        public void AddVmToTrustedHosts(ImageCreationModel imageCreationModel, string ipAddress, Guid taskId)
        {
            // MainTaskId ties this step to the overall image creation run.
            var progressTask = new ProgressTask(taskId)
            {
                MainTaskId = imageCreationModel.TaskId
            };

            var progressInfo = new ProgressInfo
            {
                Progress = 0,
                Text = "Adding virtual machine to the trusted hosts",
                TaskId = taskId,
                StartingTime = DateTime.UtcNow
            };

            // The task id string is passed as the progress id, which the reporter maps to a task
            // key.
            _progressReporter.BroadcastProgressInfo(progressInfo, taskId.ToString());

            try
            {
                using (var powerShell = PowerShell.Create())
                {
                    try
                    {
                        // Credentials come from the hypervisor plugin's global variables for the
                        // environment. A missing variable, or a value that is not Credentials,
                        // throws into the inner catch.
                        var pluginInstance = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, imageCreationModel.EnvironmentId);
                        var serviceAccountVariable = pluginInstance.GlobalVariables.FirstOrDefault(v => v.Id == WellKnown.Plugins.Hypervisor.AdCredentialsConfigVariable.Id);
                        if (serviceAccountVariable == null)
                        {
                            throw new Exception("Service account variable does not exist.");
                        }
                        if (!(serviceAccountVariable.Value is AutomationMachine.Data.Types.Credentials serviceAccount))
                        {
                            throw new Exception("Service account credentials are not set.");
                        }
                        string script = @"param($ComputerIp)
                            $trustedHosts = (Get-Item WSMan:\localhost\Client\TrustedHosts).Value
                            if ($trustedHosts -eq ""*"") {
                                return
                            }
                            if (![string]::IsNullOrEmpty($trustedHosts)) {
                                $trustedHosts += "", ""
                            }
                            else {
                                $trustedHosts = """"
                            }
                            Set-Item WSMan:\localhost\Client\TrustedHosts -Value ""$trustedHosts$ComputerIp"" -Force";

                        // Invoke-Command against this machine's own name runs the script in a
                        // remoting session under the given credential, so the TrustedHosts change
                        // is made as the service account. The IP reaches the script's param block
                        // through ArgumentList.
                        powerShell.AddCommand("Invoke-Command")
                            .AddParameter("ComputerName", System.Environment.MachineName)
                            .AddParameter("Credential", new PSCredential(serviceAccount.UserName ?? string.Empty, ToSecureString(serviceAccount.Password)))
                            .AddParameter("ScriptBlock", ScriptBlock.Create(script))
                            .AddParameter("ArgumentList", new object[] { ipAddress });
                        powerShell.Invoke();

                        // Non-terminating errors do not make Invoke throw, so the error stream is
                        // checked and its first record is turned into an exception.
                        if (powerShell.Streams.Error.Any())
                        {
                            throw new Exception(powerShell.Streams.Error[0].ToString());
                        }
                        var output = "VM (" + ipAddress + ") was added to trusted hosts successfully";
                        _progressReporter.BroadcastProgressInfo(new ProgressInfo
                        {
                            Completed = true,
                            Details = output,
                            Progress = 100,
                            TaskId = taskId
                        }, taskId.ToString());
                        progressTask.Result = new AmTaskResult
                        {
                            Message = output,
                            ResultType = AmTaskResultType.Success
                        };

                    }
                    catch(Exception e)
                    {
                        // Logs and broadcasts the failure with Completed false, then rethrows so
                        // the outer catch records the error result.
                        var error = "Error message: Failed to add VM to the trusted hosts. " + e.Message;
                        _logger.LogError(error);
                        _progressReporter.BroadcastProgressInfo(new ProgressInfo
                        {
                            Completed = false,
                            Details = error,
                            Progress = 100,
                            TaskId = taskId
                        }, taskId.ToString());
                        throw;
                    }
                    
                }
            }
            catch (Exception e)
            {
                // Also reached by failures outside the inner try, such as PowerShell.Create, which
                // are not broadcast. The message repeats the text the inner catch used.
                progressTask.Result = new AmTaskResult
                {
                    Message = "Error message: Failed to add VM to the trusted hosts. " + e.Message,
                    ResultType = AmTaskResultType.Error
                };
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so the completion handler always receives a
                // finished task with a result set.
                progressTask.Finish();
                ProgressTaskManagerOnTaskCompleted?.Invoke(this, new AmTaskCompletedEventArgs { Task = progressTask });
            }
            
        }

        /// <summary>
        /// A null value becomes an empty secure string. The string is made read-only before
        /// PSCredential receives it.
        /// </summary>
        private static SecureString ToSecureString(string value)
        {
            var secureString = new SecureString();
            foreach (var character in value ?? string.Empty)
            {
                secureString.AppendChar(character);
            }
            secureString.MakeReadOnly();
            return secureString;
        }
    }
}
