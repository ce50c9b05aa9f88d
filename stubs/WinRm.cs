// Stand-in for PowerShell remoting from this server (Invoke-Command -ComputerName, over WinRM) and for what the
// Windows computers it reaches offer and these machines lack, for the image builds:
// - AM.Web.Imaging.PowerShell (TrustedHostsHelper, WinRmConnectionTester) is the real PowerShell whose runspace gets an
//   Invoke-Command (StandInWinRm.ClientCommands) that runs a -ComputerName script block on the stand-in computer of that
//   host name (stubs/Computers.cs, Computers:Folder; this server always answers itself), and a New-PSSessionOption with
//   the WinRM options that PowerShell lacks off Windows; other calls stay local.
// - There the script block finds the commands of a Windows computer: Rename-Computer (records the new name in the
//   computer's ComputerName file), Add-Computer (joins it to the stand-in domain of stubs/WindowsDomain.cs: the account
//   must log on and may write in the OU; the computer then answers at <new name>.<domain>, a stand-in computer whose
//   Domain.json holds the domain, the OU and the address it joined from, which stubs/Dns.cs resolves) and
//   Get-Item/Set-Item on its WinRM settings (WSMan:\localhost\Client\TrustedHosts, kept in its folder under WSMan/).
// Remote errors are written as Invoke-Command writes them (-ErrorAction Stop makes them stop the caller).
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using AM.Stubs;
using AutomationMachine.PowerShellHost;
using Newtonsoft.Json;

namespace AM.Web.Imaging
{
    /// <summary>
    /// The real PowerShell, with this server's stand-in WinRM client in its runspace.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly System.Management.Automation.PowerShell _powerShell = System.Management.Automation.PowerShell.Create();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace
        {
            get => _powerShell.Runspace;
            set => _powerShell.Runspace = value;
        }

        public PSDataStreams Streams => _powerShell.Streams;

        public PowerShell AddCommand(string command)
        {
            _powerShell.AddCommand(command);
            return this;
        }

        public PowerShell AddScript(string script, bool useLocalScope)
        {
            _powerShell.AddScript(script, useLocalScope);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            _powerShell.AddParameter(parameterName, value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            if (Runspace.RunspaceStateInfo.State == RunspaceState.BeforeOpen)
            {
                Runspace.Open();
            }

            using (var client = System.Management.Automation.PowerShell.Create())
            {
                client.Runspace = Runspace;
                client.AddScript(StandInWinRm.ClientCommands).Invoke();
            }

            return _powerShell.Invoke();
        }

        public void Dispose()
        {
            _powerShell.Dispose();
        }
    }
}

namespace AM.Stubs
{
    public static class StandInWinRm
    {
        /// <summary>
        /// This server's Invoke-Command: a -ComputerName call runs on the stand-in computers.
        /// </summary>
        public const string ClientCommands = @"
function global:Invoke-Command {
    [CmdletBinding()]
    param([Parameter(Position = 0)][scriptblock]$ScriptBlock, [string[]]$ComputerName, [pscredential]$Credential,
        [string]$Authentication, [object]$SessionOption, [object[]]$ArgumentList)
    if (-not $ComputerName) { return & $ScriptBlock @ArgumentList }
    foreach ($computer in $ComputerName) {
        try { [AM.Stubs.StandInWinRm]::Invoke($computer, $ScriptBlock, $ArgumentList) } catch { $PSCmdlet.WriteError($_) }
    }
}
function global:New-PSSessionOption {
    param([int]$IdleTimeout, [Parameter(ValueFromRemainingArguments)][object[]]$Other)
    [pscustomobject]@{ IdleTimeout = [timespan]::FromMilliseconds($IdleTimeout) }
}";

        /// <summary>
        /// What a stand-in Windows computer offers that this machine's PowerShell lacks.
        /// </summary>
        private const string ComputerCommands = @"
function Rename-Computer {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$NewName, [pscredential]$LocalCredential, [pscredential]$DomainCredential, [switch]$Force, [switch]$Restart)
    Set-Content (Join-Path $AMDataPath 'ComputerName') $NewName
    Add-Content (Join-Path $AMDataPath 'AM.log') ""$(Get-Date -Format s) Computer renamed to $NewName""
}
function Add-Computer {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$DomainName, [pscredential]$Credential, [string]$OUPath, [string]$NewName, [switch]$Force, [switch]$Restart)
    if (-not $NewName) { $NewName = Get-Content (Join-Path $AMDataPath 'ComputerName') -ErrorAction SilentlyContinue }
    [AM.Stubs.StandInWinRm]::JoinDomain($AMComputerName, $NewName, $DomainName, $OUPath, $Credential.UserName, $Credential.GetNetworkCredential().Password)
    Add-Content (Join-Path $AMDataPath 'AM.log') ""$(Get-Date -Format s) Computer joined to $DomainName as $NewName""
}
function Get-Item {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Path)
    if (""$Path"" -notlike 'WSMan:*') { return Microsoft.PowerShell.Management\Get-Item @PSBoundParameters }
    $file = Join-Path $AMDataPath (""$Path"" -replace '^WSMan:[\\/]*', 'WSMan/' -replace '\\', '/')
    [pscustomobject]@{ Name = Split-Path $file -Leaf; Value = ""$(if (Test-Path $file) { Get-Content $file -Raw })"".TrimEnd() }
}
function Set-Item {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Path, [Parameter(Position = 1)][object]$Value, [switch]$Force)
    if (""$Path"" -notlike 'WSMan:*') { return Microsoft.PowerShell.Management\Set-Item @PSBoundParameters }
    $file = Join-Path $AMDataPath (""$Path"" -replace '^WSMan:[\\/]*', 'WSMan/' -replace '\\', '/')
    New-Item -ItemType Directory -Force (Split-Path $file) | Out-Null
    Set-Content $file ""$Value""
}";

        /// <summary>
        /// Runs a script block on a stand-in computer and gives its output; its first error fails the call.
        /// </summary>
        public static Collection<PSObject> Invoke(string computerName, ScriptBlock scriptBlock, object[] argumentList)
        {
            var root = StandInSettings.Get("Computers:Folder");
            if (StandInComputers.GetFolder(computerName) == null && !string.IsNullOrEmpty(root)
                && (string.Equals(computerName, System.Environment.MachineName, StringComparison.OrdinalIgnoreCase) || computerName == "localhost"))
            {
                Directory.CreateDirectory(Path.Combine(root, computerName));
            }

            using (var runspace = StandInComputers.CreateRunspace(computerName, new AMPSHost(new AMPSHostDefaultUI(), "StandInWinRm")))
            using (var powerShell = System.Management.Automation.PowerShell.Create())
            {
                runspace.Open();
                powerShell.Runspace = runspace;
                powerShell.AddScript(ComputerCommands).Invoke();
                powerShell.Commands.Clear();
                powerShell.AddScript(scriptBlock.ToString());
                foreach (var argument in argumentList ?? new object[0])
                {
                    powerShell.AddArgument(argument);
                }

                var results = powerShell.Invoke();
                if (powerShell.Streams.Error.Any())
                {
                    throw new RemoteException(powerShell.Streams.Error.First().ToString());
                }

                return results;
            }
        }

        /// <summary>
        /// Joins the computer reached at a host name to the stand-in domain under a new name.
        /// </summary>
        public static void JoinDomain(string hostName, string newName, string domainName, string ouPath, string userName, string password)
        {
            var domain = StandInDomain.Load();
            if (!domain.IsNamed(domainName))
            {
                throw new InvalidOperationException($"The specified domain either does not exist or could not be contacted: {domainName}.");
            }

            var account = domain.Authenticate(userName, password) ?? throw new InvalidOperationException("The user name or password is incorrect.");
            if (!string.IsNullOrEmpty(ouPath) && !(domain.HasOrganizationalUnit(ouPath) && domain.MayWrite(ouPath, account)))
            {
                throw new InvalidOperationException($"Access is denied: {account.Name} cannot add computers to the organizational unit '{ouPath}'.");
            }

            if (string.IsNullOrEmpty(newName))
            {
                throw new InvalidOperationException("The computer has no name to join the domain with.");
            }

            var folder = Directory.CreateDirectory(Path.Combine(StandInSettings.Get("Computers:Folder"), $"{newName}.{domainName}")).FullName;
            File.WriteAllText(Path.Combine(folder, "Domain.json"), JsonConvert.SerializeObject(new
            {
                Domain = domainName, OrganizationalUnit = ouPath, IpAddress = IPAddress.TryParse(hostName, out _) ? hostName : null
            }));
        }
    }
}
