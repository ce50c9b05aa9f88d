// Stand-in for the computers that AM manages, which AM reaches by host name over WinRM with CredSSP (PowerShell
// remoting); these machines have no Windows computer to reach and no WinRM. A computer is a folder,
// <Computers:Folder>/<host name>, that holds what AM keeps on it:
//   Tracking.json     what AM ran there: [ { "Id", "Name", "Category", "ActionSets": [ { "Id", "Name", "Completed": true,
//                     "Actions": [ { "Id", "Name", "Completed": true } ] } ] } ]
//   Initialized.json  written when AM is initialized there: { "EnvironmentId", "Time", "Reboot", "ImageManagementDeployment" }
//   AM.log            its live log
// A remote runspace (RunspaceFactory.CreateRunspace(host, WSManConnectionInfo)) to a known computer is a local
// runspace whose scripts see the computer's folder as $AMDataPath and its host name as $AMComputerName; a host
// without a folder fails as an unreachable computer does. The environment's Initialize-AM.ps1 on the central share
// (AM's runtime, which this build lacks) is answered by the computer when the file is missing: it records its
// initialization and writes it to its live log; for an image build (-ImageManagementDeployment) AM's agent then builds
// and seals the image (stubs/AmRuntime.cs). Local runspaces (RunspaceFactory.CreateRunspace(host)) are the
// real ones.
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Language;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using AM.Stubs;

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(PSHost host)
        {
            return StandInComputers.CreateLocalRunspace(new[] { typeof(PSHost) }, host);
        }

        public static Runspace CreateRunspace(PSHost host, RunspaceConnectionInfo connectionInfo)
        {
            return StandInComputers.CreateRunspace(((WSManConnectionInfo)connectionInfo).ComputerName, host);
        }
    }
}

namespace AM.Stubs
{
    public static class StandInComputers
    {
        public const string LiveLogFile = "AM.log";

        private const string InitializeAm = @"param([switch]$NoReboot, [switch]$ImageManagementDeployment)
$environmentId = '<environment id>'
$log = Join-Path $AMDataPath 'AM.log'
Add-Content $log ""$(Get-Date -Format s) Initializing Automation Machine for environment $environmentId""
[pscustomobject]@{ EnvironmentId = $environmentId; Time = (Get-Date).ToUniversalTime().ToString('o'); Reboot = -not $NoReboot; ImageManagementDeployment = [bool]$ImageManagementDeployment } |
    ConvertTo-Json | Set-Content (Join-Path $AMDataPath 'Initialized.json')
Write-Host ""Automation Machine is initialized on $AMComputerName for environment $environmentId""
if ($ImageManagementDeployment) { [AM.Stubs.StandInAmAgent]::DeployImage($AMComputerName, $environmentId) }
if (-not $NoReboot) {
    Add-Content $log ""$(Get-Date -Format s) Restarting the computer""
    Write-Host ""Restarting $AMComputerName""
}";

        private static readonly Type RealFactory = typeof(Runspace).Assembly.GetType("System.Management.Automation.Runspaces.RunspaceFactory");

        /// <summary>
        /// The folder of a computer that the stand-in knows, or null.
        /// </summary>
        public static string GetFolder(string hostName)
        {
            var root = StandInSettings.Get("Computers:Folder");
            var folder = string.IsNullOrEmpty(root) || string.IsNullOrEmpty(hostName) ? null : Path.Combine(root, hostName);
            return folder != null && Directory.Exists(folder) ? folder : null;
        }

        /// <summary>
        /// A session on a computer by its host name (to open, as a remote runspace is).
        /// </summary>
        public static Runspace CreateRunspace(string hostName, PSHost host)
        {
            var folder = GetFolder(hostName) ?? throw Unreachable(hostName);
            var sessionState = InitialSessionState.CreateDefault2();
            sessionState.Variables.Add(new SessionStateVariableEntry("AMDataPath", folder, "AM's data folder on this computer"));
            sessionState.Variables.Add(new SessionStateVariableEntry("AMComputerName", hostName, "The host name of this computer"));
            var runspace = CreateLocalRunspace(new[] { typeof(PSHost), typeof(InitialSessionState) }, host, sessionState);
            runspace.StateChanged += (sender, e) =>
            {
                if (e.RunspaceStateInfo.State == RunspaceState.Opened)
                {
                    runspace.SessionStateProxy.InvokeCommand.CommandNotFoundAction = AnswerInitializeAm;
                }
            };
            return runspace;
        }

        /// <summary>
        /// What WinRM gives for a computer that it cannot reach.
        /// </summary>
        private static PSRemotingTransportException Unreachable(string hostName)
        {
            return new PSRemotingTransportException($"Connecting to remote server {hostName} failed with the following error message : " +
                "WinRM cannot complete the operation. Verify that the specified computer name is valid, that the computer is accessible " +
                "over the network, and that a firewall exception for the WinRM service is enabled and allows access from this computer. " +
                "By default, the WinRM firewall exception for public profiles limits access to remote computers within the same local " +
                "subnet. For more information, see the about_Remote_Troubleshooting Help topic.") { ErrorCode = 53 };
        }

        internal static Runspace CreateLocalRunspace(Type[] parameterTypes, params object[] arguments)
        {
            return (Runspace)RealFactory.GetMethod("CreateRunspace", parameterTypes).Invoke(null, arguments);
        }

        private static void AnswerInitializeAm(object sender, CommandLookupEventArgs e)
        {
            var environmentFolder = Path.GetDirectoryName(e.CommandName);
            if (string.Equals(Path.GetFileName(e.CommandName), "Initialize-AM.ps1", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(environmentFolder) && Directory.Exists(environmentFolder))
            {
                var environmentId = CodeGeneration.EscapeSingleQuotedStringContent(Path.GetFileName(environmentFolder));
                e.CommandScriptBlock = ScriptBlock.Create(InitializeAm.Replace("<environment id>", environmentId));
                e.StopSearch = true;
            }
        }
    }
}
