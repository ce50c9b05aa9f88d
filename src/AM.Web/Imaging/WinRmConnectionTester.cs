/*
 * Polls a remote machine until a WinRM remoting call using CredSSP and local admin credentials
 * succeeds, trying up to 20 times 30 seconds apart. Each attempt runs the check script in a fresh
 * custom PowerShell host on a thread-pool thread, and host writes are forwarded to the handler
 * passed in. Every attempt and every failure is broadcast as progress under the tester's task id.
 * If no attempt succeeds, the method throws.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities;
using AutomationMachine.PowerShellHost.Utilities.Events;
using Microsoft.Extensions.Logging;
using System.Management.Automation.Runspaces;
using System.IO;
using AM.Web.Imaging.Progress;

namespace AM.Web.Imaging
{
    public class WinRmConnectionTester
    {
        private readonly ProgressReporter _progressReporter;
        private readonly ILogger _logger;
        private readonly EventHandler<PoshWriteEventArgs> _psUserInterfaceOnWriteHandler;
        private readonly Guid _taskId;

        public WinRmConnectionTester(ProgressReporter progressReporter, ILogger logger, EventHandler<PoshWriteEventArgs> psUserInterfaceOnWriteHandler, Guid taskId)
        {
            _progressReporter = progressReporter;
            _logger = logger;
            _psUserInterfaceOnWriteHandler = psUserInterfaceOnWriteHandler;
            _taskId = taskId;
        }

        public async Task TestWinRmConnectivity(string computerIp, Credentials credentials)
        {
            // After each failed attempt, including the last, the loop waits 30 seconds. Twenty
            // failures therefore add ten minutes of waiting on top of the time the attempts
            // themselves take.
            const int retryCount = 20;
            var delay = TimeSpan.FromSeconds(30);
            var attempt = 0;
            bool succeeded;
            do
            {
                var output = $"WinRM connectivity check to {computerIp}. Attempt #{attempt + 1}.";

                _logger.LogInformation(output);
                _progressReporter.BroadcastProgressInfo(new ProgressInfo
                {
                    Completed = false,
                    Details = output,
                    TaskId = _taskId
                }, _taskId.ToString());

                // The lambda captures attempt, but the value does not change until the awaited
                // call has returned.
                succeeded = await Task.Run(() => TestMachineWinRmConnectivity(computerIp, credentials, attempt));

                if (succeeded) break;
                attempt++;
                await Task.Delay(delay);
            }
            while (attempt < retryCount);

            if (!succeeded)
            {
                // attempt was incremented after the last failure, so it equals the number of
                // attempts made, which is 20 here.
                var output = $"WinRM connection check failed at attempt #{attempt}.";
                _progressReporter.BroadcastProgressInfo(new ProgressInfo
                {
                    Completed = false,
                    Details = output,
                    TaskId = _taskId
                }, _taskId.ToString());
                throw new Exception(output);
            }
        }
        /// <summary>
        /// Returns true only when the script's first output is a boolean true. Exceptions and error
        /// records are logged and broadcast before false is returned, while missing or non-boolean
        /// output simply yields false.
        /// </summary>
        private bool TestMachineWinRmConnectivity(string computerIp, Credentials credentials, int attempt)
        {
            bool? result = null;
            var amPsUi = new AMPSHostDefaultUI
            {
                TaskId = _taskId.ToString(),
                TaskName = "WinRM connectivity check"
            };
            // Subscribed once per attempt and removed in finally, so the handler is not left
            // attached to the host UI.
            amPsUi.OnWrite += _psUserInterfaceOnWriteHandler;

            try
            {
                // The custom host routes PowerShell writes through amPsUi, which is how script
                // output reaches the write handler.
                var host = new AMPSHost(amPsUi, "CustomPSHost");
                using (var runspace = RunspaceFactory.CreateRunspace(host))
                {
                    runspace.Open();
                    runspace.CreatePipeline();
                    var posh = PowerShell.Create();
                    posh.Runspace = runspace;
                    // With useLocalScope false the script runs in the runspace's global scope, and
                    // the parameters bind to its param block.
                    posh.AddScript(GetScript(), useLocalScope: false)
                        .AddParameter("ComputerIp", computerIp)
                        .AddParameter("LocalAdminName", credentials.UserName)
                        .AddParameter("LocalAdminPassword", credentials.Password);
                    var outputs = posh.Invoke();
                    var actualOutput = outputs.FirstOrDefault();
                    // The first error record is rethrown as an exception, so the catch logs and
                    // broadcasts it like any other failure.
                    if (posh.Streams.Error.Any())
                    {
                        var error = posh.Streams.Error.First();
                        throw error.Exception;

                    }
                    // false if command invocation fails.
                    result = actualOutput?.BaseObject as bool?;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "WinRM connection check failed.");
                _progressReporter.BroadcastProgressInfo(new ProgressInfo
                {
                    Completed = false,
                    Details = $"WinRM connection check failed at attempt #{attempt + 1}.",
                    TaskId = _taskId
                }, _taskId.ToString());
            }
            finally
            {
                amPsUi.OnWrite -= _psUserInterfaceOnWriteHandler;
            }

            return result ?? false;
        }
        private string GetScript()
        {
            // The script prefixes the user name with .\ to mark it as a local account, then runs a
            // trivial remote block returning $true over CredSSP with a 600000 ms idle timeout.
            // -ErrorAction Stop turns a connection failure into a terminating error.
            string script = @"
                param([string] $ComputerIp, [string] $LocalAdminName, [string] $LocalAdminPassword)

                if (-not ($LocalAdminName.StartsWith("".\""))) {
                    $LocalAdminName = "".\"" + $LocalAdminName
                }
                $secureLocalPassword = ConvertTo-SecureString $LocalAdminPassword -AsPlainText -Force
                $localcredential = New-Object System.Management.Automation.PSCredential($LocalAdminName, $secureLocalPassword)
                $so = New-PSSessionOption -IdleTimeout 600000
                $Result = Invoke-Command -ComputerName $ComputerIp -Credential $localcredential -Authentication Credssp -ArgumentList @($localCredential, $ComputerName) -ErrorAction Stop -SessionOption $so -ScriptBlock { return $true }
                return $Result";

            return script;
        }

    }
}
