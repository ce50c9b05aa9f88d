/*
 * Runs a PowerShell script on a remote host and reports every stage through the single OnChange
 * event. Execute first raises Running with the start message. It then opens a remote runspace from
 * a CredSSP connection for the host and service account, sends the script's output through
 * Out-String -Stream, and raises each non-blank line as Running. It ends with Failed (the first
 * error record or the exception message) or Completed. Subclasses only change the two messages,
 * and the connection test also supplies its own script and Id.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities;

namespace AM.Actions.Remote
{
    /// <summary>
    /// A script that AM runs on one of its computers over WinRM (CredSSP) with the service account. What the
    /// script writes and outputs, and how it ends, are raised as notifications of the action.
    /// </summary>
    public class AmRemoteCommand : IAmRemoteCommand
    {
        private readonly Credentials _serviceAccount;

        public AmRemoteCommand(Guid computerId, string hostName, Credentials serviceAccount, string script)
        {
            ComputerId = computerId;
            HostName = hostName;
            Script = script;
            _serviceAccount = serviceAccount;
        }

        public event Action<AmRemoteCommandNotification> OnChange;

        /// <summary>
        /// The base constructor does not set Id; if it stays unset, notifications and the host UI
        /// task id carry Guid.Empty.
        /// </summary>
        public Guid Id { get; set; }

        public Guid ComputerId { get; }

        public string HostName { get; }

        public string Script { get; }

        public object ProgressReporter { get; set; }

        protected virtual string StartMessage => $"Running the action on {HostName}";

        protected virtual string CompletedMessage => $"The action completed on {HostName}";

        public bool Execute()
        {
            Notify(AmRemoteCommandStatus.Running, StartMessage);
            try
            {
                var userInterface = new AMPSHostDefaultUI { TaskId = Id.ToString(), TaskName = StartMessage };
                // Whatever the remote script writes to the host UI is forwarded as a Running
                // notification, mixed in with the output lines.
                userInterface.OnWrite += (sender, e) => Notify(AmRemoteCommandStatus.Running, e.Message);
                var connectionInfo = CredSspConnectionBuilder.BuildConnectionInfo(HostName, _serviceAccount);
                // The runspace and the PowerShell instance are both disposed when this block is
                // left, also by the early return or an exception.
                using (var runspace = RunspaceFactory.CreateRunspace(new AMPSHost(userInterface, "CustomPSHost"), connectionInfo))
                using (var powerShell = PowerShell.Create())
                {
                    runspace.Open();
                    powerShell.Runspace = runspace;
                    // Out-String -Stream turns each output object into its formatted text, one
                    // string per line, so notifications get readable lines rather than type names.
                    powerShell.AddScript(Script).AddCommand("Out-String").AddParameter("Stream");
                    foreach (var line in powerShell.Invoke())
                    {
                        if (!string.IsNullOrWhiteSpace(line?.ToString()))
                        {
                            Notify(AmRemoteCommandStatus.Running, line.ToString());
                        }
                    }

                    // Non-terminating errors do not make Invoke throw, so the error stream is
                    // checked afterwards; the run counts as failed even though its output was
                    // already reported, and only the first error record is shown.
                    if (powerShell.Streams.Error.Count > 0)
                    {
                        Notify(AmRemoteCommandStatus.Failed, powerShell.Streams.Error[0].ToString());
                        return false;
                    }
                }
            }
            catch (Exception exception)
            {
                // Connection, authentication and terminating script errors end up here and are
                // reported as Failed; Execute returns false instead of throwing.
                Notify(AmRemoteCommandStatus.Failed, exception.Message);
                return false;
            }

            Notify(AmRemoteCommandStatus.Completed, CompletedMessage);
            return true;
        }

        private void Notify(AmRemoteCommandStatus status, string message)
        {
            OnChange?.Invoke(new AmRemoteCommandNotification
            {
                ActionId = Id,
                ComputerId = ComputerId,
                HostName = HostName,
                Status = status,
                Message = message,
                Time = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Initializes AM on a computer with the environment's Initialize-AM script.
    /// </summary>
    public class AmRemoteInitializeCommand : AmRemoteCommand
    {
        public AmRemoteInitializeCommand(Guid computerId, string hostName, Credentials serviceAccount, string script)
            : base(computerId, hostName, serviceAccount, script)
        {
        }

        protected override string StartMessage => $"Initializing AM on {HostName}";

        protected override string CompletedMessage => $"AM was initialized on {HostName}";
    }

    /// <summary>
    /// Tells whether AM reaches a computer: it opens a session there and runs a script that does nothing else.
    /// </summary>
    public class TestConnectionCommand : AmRemoteCommand
    {
        private readonly string _computerName;

        /// <summary>
        /// The fixed script only prints the remote PowerShell version and OS as one Running line,
        /// so reaching Completed means the session opened and the script ran without errors.
        /// </summary>
        public TestConnectionCommand(Guid actionId, Guid computerId, string computerName, string hostName, Credentials serviceAccount)
            : base(computerId, hostName, serviceAccount, "\"PowerShell $($PSVersionTable.PSVersion) answers on $($PSVersionTable.OS)\"")
        {
            Id = actionId;
            _computerName = computerName;
        }

        protected override string StartMessage => $"Testing the connection to {_computerName} ({HostName})";

        protected override string CompletedMessage => $"{_computerName} can be reached";
    }
}
