using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities;

namespace AutomationMachine.Data.Domain.Powershell
{
    /// <summary>
    /// Runs a PowerShell command on an AM computer, over WinRM with CredSSP, in a session whose host is the given AM host.
    /// </summary>
    public class AMRunPowershellCommand
    {
        private readonly Credentials _credentials;
        private readonly string _computerName;
        private readonly string _commandText;
        private readonly AMPSHost _host;

        public AMRunPowershellCommand(Credentials credentials, string computerName, string commandText, AMPSHost host)
        {
            _credentials = credentials;
            _computerName = computerName;
            _commandText = commandText;
            _host = host;
        }

        /// <summary>
        /// Whether an error that the command writes fails it.
        /// </summary>
        public bool ThrowOnError { get; set; }

        public Task Execute()
        {
            return Task.Run(() =>
            {
                using (var runspace = RunspaceFactory.CreateRunspace(_host, CredSspConnectionBuilder.BuildConnectionInfo(_computerName, _credentials)))
                using (var powerShell = PowerShell.Create())
                {
                    runspace.Open();
                    powerShell.Runspace = runspace;
                    powerShell.AddScript(_commandText).Invoke();
                    if (ThrowOnError && powerShell.Streams.Error.Any())
                    {
                        throw new RemoteException(powerShell.Streams.Error.First().ToString());
                    }
                }
            });
        }
    }
}
