// Stand-in for AM's runtime, which this build lacks, where the image builds meet it:
// - its scripts on the central share that the web server itself runs: Rename-AmComputer.ps1 and Join-AmComputerToAD.ps1
//   rename a new computer and join it to the domain over WinRM (stubs/WinRm.cs). StandInAmRuntime.Install, called when
//   the program starts, writes them into the template environment's folder (new environments are copied from it) and
//   into each environment folder that lacks them.
// - its agent on a computer initialized for an image build (Initialize-AM.ps1 -ImageManagementDeployment, answered by
//   stubs/Computers.cs): it finds its AM computer by host name, logs the deployment and the seal command of its
//   collection to the computer's AM.log, reports "Finished sealing image" as its status on the central share
//   (monitoring/systems/<computer id>/Status.xml) and, when the collection's Imaging plugin says so, shuts its virtual
//   machine down on the stand-in vCenter (stubs/VCenter.cs).
using System;
using System.IO;
using System.Linq;
using AM.Data.WellKnown;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Stubs
{
    public static class StandInAmRuntime
    {
        private const string RenameComputerScript = @"# AM's Rename-AmComputer.ps1 (stand-in, stubs/AmRuntime.cs)
Invoke-Expression ([AM.Stubs.StandInWinRm]::ClientCommands)
function Rename-AMComputer {
    param([string]$ComputerIp, [string]$ComputerName, [string]$LocalAdminName, [string]$LocalAdminPassword)
    $credential = New-Object System.Management.Automation.PSCredential("".\$LocalAdminName"", (ConvertTo-SecureString $LocalAdminPassword -AsPlainText -Force))
    Invoke-Command -ComputerName $ComputerIp -Credential $credential -ErrorAction Stop -ArgumentList $ComputerName -ScriptBlock {
        param($NewName)
        Rename-Computer -NewName $NewName -Force
    }
}
";

        private const string JoinComputerScript = @"# AM's Join-AmComputerToAD.ps1 (stand-in, stubs/AmRuntime.cs)
Invoke-Expression ([AM.Stubs.StandInWinRm]::ClientCommands)
function Join-ComputerToAD {
    param([string]$ComputerIp, [string]$ComputerName, [string]$LocalAdminName, [string]$LocalAdminPassword, [string]$RootOu,
        [string]$DomainFqdn, [string]$AdAccountName, [string]$AdAccountPassword)
    $credential = New-Object System.Management.Automation.PSCredential("".\$LocalAdminName"", (ConvertTo-SecureString $LocalAdminPassword -AsPlainText -Force))
    Invoke-Command -ComputerName $ComputerIp -Credential $credential -ErrorAction Stop -ArgumentList $ComputerName, $DomainFqdn, $RootOu, $AdAccountName, $AdAccountPassword -ScriptBlock {
        param($NewName, $Domain, $Ou, $Account, $Password)
        $domainCredential = New-Object System.Management.Automation.PSCredential($Account, (ConvertTo-SecureString $Password -AsPlainText -Force))
        Add-Computer -DomainName $Domain -OUPath $Ou -NewName $NewName -Credential $domainCredential -Force
    }
}
";

        public static void Install()
        {
            var central = DataFilePath.GetCentralPath();
            if (string.IsNullOrEmpty(central))
            {
                return;
            }

            Directory.CreateDirectory(EnvironmentXmlRepository.GetEnvironmentFolder(AmEnvironment.TemplateEnvironmentId));
            foreach (var folder in Directory.GetDirectories(central).Where(d => Guid.TryParse(Path.GetFileName(d), out _)))
            {
                Write(Path.Combine(folder, "Rename-AmComputer.ps1"), RenameComputerScript);
                Write(Path.Combine(folder, "Join-AmComputerToAD.ps1"), JoinComputerScript);
            }
        }

        private static void Write(string file, string content)
        {
            if (!File.Exists(file))
            {
                File.WriteAllText(file, content);
            }
        }
    }

    public static class StandInAmAgent
    {
        public const string FinishedSealing = "Finished sealing image";

        public static void DeployImage(string hostName, string environmentId)
        {
            var repository = AmRepository.GetDataManagerRepository(Guid.Parse(environmentId));
            var name = hostName.Split('.')[0];
            var computer = repository?.GetAllComputers().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The computer {name} is not part of environment {environmentId}.");
            var variables = AmCollection.GetCollection(computer.CollectionId, computer.EnvironmentId)?.VariableHandler;
            var log = Path.Combine(StandInComputers.GetFolder(hostName), StandInComputers.LiveLogFile);
            File.AppendAllText(log, $"{DateTime.Now:s} Deploying the packages of collection {computer.CollectionId}{System.Environment.NewLine}" +
                $"{DateTime.Now:s} Running the seal command '{variables?.GetVariable(WellKnown.Plugins.Imaging.SealCommandVariable.Id, WellKnown.Plugins.Imaging.Id)?.Value}'{System.Environment.NewLine}");
            XmlStore.Save(Path.Combine(repository.GetEnvironmentPath(), "monitoring", "systems", computer.Id.ToString(), "Status.xml"),
                new DashboardComputer { Status = new DashboardStatus { Value = FinishedSealing } });
            if (variables?.GetVariable(WellKnown.Plugins.Imaging.ShutdownMachineVariable.Id, WellKnown.Plugins.Imaging.Id)?.Value as bool? != false
                && !string.IsNullOrEmpty(StandInSettings.Get("VCenter:File")))
            {
                File.AppendAllText(log, $"{DateTime.Now:s} Shutting down{System.Environment.NewLine}");
                VCenterInventory.Update(inventory =>
                {
                    inventory.Machines.Where(m => !m.IsTemplate && string.Equals(m.Name, computer.Name, StringComparison.OrdinalIgnoreCase)).ToList()
                        .ForEach(m => m.PowerState = VirtualMachinePowerState.PoweredOff);
                    return true;
                });
            }
        }
    }
}
