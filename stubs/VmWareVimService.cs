// Stand-in for VmWareVimService, the vSphere (VimService SOAP) client that commands a vCenter server, which this
// machine lacks. Each call logs in to the stand-in vCenter of stubs/VCenter.cs (setting "VCenter:File": a wrong
// server or password fails as a vCenter login does) and changes its inventory as the vSphere task would.
// Operations finish at once: progress is reported through ProgressChanged, a finished ProgressTask with a
// Success result is returned, and a failed vCenter task throws (after reporting the failure), as a vSphere fault does.
// Disks of a machine lie in its folder "[datastore] machine name"; a machine made from a virtual disk works on a
// copy of that disk made beside it at the image location (a disk copied or moved to the image location takes the
// machine's name, with "_1", "_2"... when a disk already has it); converting to a template and deleting first power
// the machine off. A started machine's Windows answers over WinRM at its IP address: it is a stand-in computer of
// stubs/Computers.cs (a folder of that name under Computers:Folder, when that setting is given).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AM.Stubs;
using AM.Web.Models.Imaging;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data.Threading;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Services.Hypervisors
{
    public class VmWareVimService : IHypervisorService
    {
        private const string DefaultIpAddress = "127.0.0.1";

        public event EventHandler<AmProgressChangedEventArgs> ProgressChanged;

        public void Connect(ConnectionInfo connectionInfo)
        {
            VCenterInventory.Read(connectionInfo, inventory => true);
        }

        public Task<ProgressTask> CopyVirtualDiskAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation)
        {
            return Run(connectionInfo, virtualMachineInfo.TaskId, virtualMachineInfo.MainTaskId, $"Copying virtual disk {virtualMachineInfo.VirtualDiskName}", inventory =>
            {
                var copy = FreeFileName(inventory, imageLocation, virtualMachineInfo.Name);
                inventory.CopyFile(VCenterInventory.Combine(imageLocation, virtualMachineInfo.VirtualDiskName), VCenterInventory.Combine(imageLocation, copy));
                virtualMachineInfo.VirtualDiskName = copy;
            });
        }

        public Task<ProgressTask> CreateVirtualMachineAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation)
        {
            return Run(connectionInfo, virtualMachineInfo.TaskId, virtualMachineInfo.MainTaskId, $"Creating virtual machine {virtualMachineInfo.Name}", inventory =>
            {
                var disk = VCenterInventory.Combine(imageLocation, virtualMachineInfo.VirtualDiskName);
                if (!inventory.FileExists(disk))
                {
                    throw new InvalidOperationException($"File {disk} was not found.");
                }

                var machine = NewMachine(inventory, virtualMachineInfo);
                machine.GuestOperatingSystem = Require(inventory.GuestOperatingSystems, virtualMachineInfo.GuestOperatingSystemName, "Guest operating system");
                machine.Disks.Add(disk);
            });
        }

        public Task<ProgressTask> CreateVirtualMachineFromTemplateAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo)
        {
            return Run(connectionInfo, virtualMachineInfo.TaskId, virtualMachineInfo.MainTaskId, $"Creating virtual machine {virtualMachineInfo.Name} from template {virtualMachineInfo.Template?.Name}", inventory =>
            {
                var template = inventory.Template(virtualMachineInfo.Template?.Name);
                var machine = NewMachine(inventory, virtualMachineInfo);
                machine.GuestOperatingSystem = template.GuestOperatingSystem;
                machine.Firmware = template.Firmware;
                machine.EfiSecureBoot = template.EfiSecureBoot;
                for (var i = 0; i < template.Disks.Count; i++)
                {
                    var disk = $"[{machine.DataStore}] {machine.Name}/{machine.Name}{(i == 0 ? string.Empty : "_" + i)}.vmdk";
                    inventory.CopyFile(template.Disks[i], disk);
                    machine.Disks.Add(disk);
                }
            });
        }

        public Task<ProgressTask> DeleteVirtualMachineAsync(ConnectionInfo connectionInfo, string name, Guid taskId, bool deletePermanently)
        {
            return Run(connectionInfo, taskId, Guid.Empty, $"Deleting virtual machine {name}", inventory =>
            {
                var machine = inventory.Machine(name);
                inventory.Machines.Remove(machine);
                if (deletePermanently)
                {
                    machine.Disks.ForEach(inventory.DeleteFile);
                    inventory.DeleteFolder($"[{machine.DataStore}] {machine.Name}");
                }
            });
        }

        public Task<ProgressTask> DeleteVirtualMachineAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo)
        {
            return Run(connectionInfo, virtualMachineInfo.TaskId, virtualMachineInfo.MainTaskId, $"Deleting virtual machine {virtualMachineInfo.Name}", inventory =>
            {
                var machine = inventory.Machine(virtualMachineInfo.Name);
                if (machine.Disks.Any())
                {
                    throw new InvalidOperationException($"Virtual machine '{machine.Name}' has attached disks and cannot be deleted.");
                }

                inventory.Machines.Remove(machine);
                inventory.DeleteFolder($"[{machine.DataStore}] {machine.Name}");
            });
        }

        public Task<List<VirtualMachine>> GetVirtualMachinesAsync(ConnectionInfo connectionInfo)
        {
            return Task.FromResult(VCenterInventory.Read(connectionInfo, inventory => inventory.Machines
                .Where(m => !m.IsTemplate)
                .Select(m => new VirtualMachine { Name = m.Name, IpAddress = m.PowerState == VirtualMachinePowerState.PoweredOn ? m.IpAddress : null })
                .ToList()));
        }

        public Task<ProgressTask> StartVirtualMachineAsync(ConnectionInfo connectionInfo, string name, Guid taskId)
        {
            return Run(connectionInfo, taskId, Guid.Empty, $"Starting virtual machine {name}", inventory =>
            {
                var machine = inventory.Machine(name);
                RequirePowerState(machine, VirtualMachinePowerState.PoweredOff);
                machine.PowerState = VirtualMachinePowerState.PoweredOn;
                machine.IpAddress = string.IsNullOrEmpty(machine.IpAddress) ? inventory.IpAddress ?? DefaultIpAddress : machine.IpAddress;
                var computers = StandInSettings.Get("Computers:Folder");
                if (!string.IsNullOrEmpty(computers))
                {
                    Directory.CreateDirectory(Path.Combine(computers, machine.IpAddress));
                }
            });
        }

        public Task<ProgressTask> RestartVirtualMachineAsync(ConnectionInfo connectionInfo, string name, Guid taskId)
        {
            return Run(connectionInfo, taskId, Guid.Empty, $"Restarting virtual machine {name}", inventory =>
            {
                // Nothing is restarted here: the machine is only checked to be powered on, unlike
                // a vSphere reset or guest reboot, which actually restarts it.
                RequirePowerState(inventory.Machine(name), VirtualMachinePowerState.PoweredOn);
            });
        }

        public async Task<ProgressTask> WaitForVirtualMachineToBootAsync(ConnectionInfo connectionInfo, string name, int timeout, Guid taskId)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeout);
            Report(taskId, new HypervisorProgressInfo { Text = $"Waiting for virtual machine {name} to boot", TaskId = taskId, StartingTime = DateTime.UtcNow });
            try
            {
                while (VCenterInventory.Read(connectionInfo, inventory => inventory.Machine(name).PowerState) != VirtualMachinePowerState.PoweredOn)
                {
                    if (DateTime.UtcNow >= deadline)
                    {
                        throw new TimeoutException($"Virtual machine '{name}' did not boot within {timeout} seconds.");
                    }

                    await Task.Delay(1000);
                }
            }
            catch (Exception e)
            {
                ReportFailure(taskId, e);
                throw;
            }

            return Finished(taskId, Guid.Empty, $"Virtual machine {name} has booted");
        }

        public Task<ProgressTask> CreateVirtualMachineSnapshotAsync(ConnectionInfo connectionInfo, string vmName, string snapshotName, Guid taskId)
        {
            return Run(connectionInfo, taskId, Guid.Empty, $"Creating snapshot {snapshotName} of virtual machine {vmName}", inventory =>
            {
                // Only the name is recorded; no disk delta or memory state is kept, unlike a
                // vSphere snapshot.
                inventory.Machine(vmName).Snapshots.Add(snapshotName);
            });
        }

        public Task<HypervisorResourcesModel> GetVirtualMachineDetailsAsync(ConnectionInfo connectionInfo, string dataStorePath)
        {
            return Task.FromResult(VCenterInventory.Read(connectionInfo, inventory =>
            {
                var resources = HypervisorResourcesModel.From(new VirtualMachineDetails
                {
                    Hosts = inventory.Hosts.Select(h => new HypervisorResource { Name = h }).ToList(),
                    Networks = inventory.Networks.Select(n => new HypervisorResource { Name = n }).ToList(),
                    DataStores = inventory.DataStores.Select(d => new HypervisorResource { Name = d.Name }).ToList(),
                    CreateFromOptions = new List<CreateFromOption> { CreateFromOption.Template, CreateFromOption.VirtualDisk },
                    GuestOperatingSystems = inventory.GuestOperatingSystems.Select(g => new HypervisorResource { Name = g }).ToList(),
                    Templates = inventory.Machines.Where(m => m.IsTemplate).Select(m => new VirtualMachineTemplate { Name = m.Name }).ToList()
                });
                if (!string.IsNullOrEmpty(dataStorePath) && !FolderExists(inventory, dataStorePath))
                {
                    resources.Errors.Add($"Image location {dataStorePath} was not found.");
                }

                return resources;
            }));
        }

        public Task<ProgressTask> DetachVirtualDiskFromVirtualMachineAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo)
        {
            return Run(connectionInfo, virtualMachineInfo.TaskId, virtualMachineInfo.MainTaskId, $"Detaching virtual disk from virtual machine {virtualMachineInfo.Name}", inventory =>
            {
                var machine = inventory.Machine(virtualMachineInfo.Name);
                if (!machine.Disks.Any())
                {
                    throw new InvalidOperationException($"Virtual machine '{machine.Name}' has no virtual disk attached.");
                }

                machine.Disks.Clear();
            });
        }

        public Task<ProgressTask> MoveVirtualDiskAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation)
        {
            return Run(connectionInfo, virtualMachineInfo.TaskId, virtualMachineInfo.MainTaskId, $"Moving virtual disk of {virtualMachineInfo.Name} to {imageLocation}", inventory =>
            {
                var fileName = FreeFileName(inventory, imageLocation, virtualMachineInfo.Name);
                inventory.MoveFile($"[{virtualMachineInfo.DataStoreName}] {virtualMachineInfo.Name}/{virtualMachineInfo.Name}.vmdk", VCenterInventory.Combine(imageLocation, fileName));
                virtualMachineInfo.VirtualDiskName = fileName;
            });
        }

        public Task DeleteVirtualDisk(ConnectionInfo connectionInfo, string virtualDiskPath)
        {
            VCenterInventory.Change(connectionInfo, inventory =>
            {
                inventory.DeleteFile(virtualDiskPath);
                return true;
            });
            return Task.CompletedTask;
        }

        public Task<List<VirtualDiskInfo>> GetVirtualDisks(ConnectionInfo connectionInfo, string dataStorePath)
        {
            return Task.FromResult(VCenterInventory.Read(connectionInfo, inventory => inventory.ListFiles(dataStorePath)
                .Where(f => f.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                .Select(f => new VirtualDiskInfo { FileName = f, FullName = VCenterInventory.Combine(dataStorePath, f) })
                .ToList()));
        }

        public Task<string> GetVirtualMachineVSphereUrl(ConnectionInfo connectionInfo, string machineName)
        {
            return Task.FromResult(VCenterInventory.Read(connectionInfo, inventory =>
            {
                var machine = inventory.Machine(machineName);
                return $"https://{VCenterInventory.HostName(connectionInfo.Server)}/ui/app/vm;nav=v/urn:vmomi:VirtualMachine:{machine.Id}:{inventory.InstanceUuid}/summary";
            }));
        }

        public Task DetachVirtualDiskAndDeleteVirtualMachine(ConnectionInfo connectionInfo, string machineName, string dataStoreName, string destinationPath, bool deleteFromDisk)
        {
            VCenterInventory.Change(connectionInfo, inventory =>
            {
                var machine = inventory.Machine(machineName);
                var disk = machine.Disks.FirstOrDefault();
                machine.Disks.Clear();
                if (disk != null && !VCenterInventory.SamePath(disk, VCenterInventory.Combine(destinationPath, VCenterInventory.FileName(disk))))
                {
                    inventory.MoveFile(disk, VCenterInventory.Combine(destinationPath, FreeFileName(inventory, destinationPath, machine.Name)));
                }

                machine.PowerState = VirtualMachinePowerState.PoweredOff;
                inventory.Machines.Remove(machine);
                if (deleteFromDisk)
                {
                    inventory.DeleteFolder($"[{dataStoreName ?? machine.DataStore}] {machine.Name}");
                }

                return true;
            });
            return Task.CompletedTask;
        }

        public Task<VirtualMachinePowerState> GetVirtualMachinePowerState(ConnectionInfo connectionInfo, string name)
        {
            return Task.FromResult(VCenterInventory.Read(connectionInfo, inventory => inventory.Machine(name).PowerState));
        }

        public Task ConvertVirtualMachineToTemplate(ConnectionInfo connectionInfo, string vmName)
        {
            VCenterInventory.Change(connectionInfo, inventory =>
            {
                var machine = inventory.Machine(vmName);
                // vSphere's MarkAsTemplate refuses a powered-on machine, whereas this stub powers
                // it off itself.
                machine.PowerState = VirtualMachinePowerState.PoweredOff;
                machine.IsTemplate = true;
                return true;
            });
            return Task.CompletedTask;
        }

        private static VCenterMachine NewMachine(VCenterInventory inventory, VirtualMachineInfo info)
        {
            if (string.IsNullOrEmpty(info.Name) || inventory.Machines.Any(m => string.Equals(m.Name, info.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"The name '{info.Name}' already exists.");
            }

            var machine = new VCenterMachine
            {
                Id = inventory.NewMachineId(),
                Name = info.Name,
                Host = Require(inventory.Hosts, info.Host, "Host"),
                DataStore = inventory.DataStore(info.DataStoreName).Name,
                Network = Require(inventory.Networks, info.NetworkName, "Network"),
                Firmware = info.GuestOperatingSystemFirmware,
                EfiSecureBoot = info.IsEfiBootEnabled,
                CpuNum = info.CpuNum,
                MemoryMb = info.MemoryMb,
                PowerState = VirtualMachinePowerState.PoweredOff,
                IpAddress = inventory.IpAddress ?? DefaultIpAddress
            };
            inventory.DataStore(machine.DataStore).Folders.Add(machine.Name);
            inventory.Machines.Add(machine);
            return machine;
        }

        private static string FreeFileName(VCenterInventory inventory, string folderPath, string name)
        {
            var fileName = name + ".vmdk";
            for (var i = 1; inventory.FileExists(VCenterInventory.Combine(folderPath, fileName)); i++)
            {
                fileName = $"{name}_{i}.vmdk";
            }

            return fileName;
        }

        private static string Require(List<string> names, string name, string kind)
        {
            return names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"{kind} '{name}' was not found.");
        }

        private static void RequirePowerState(VCenterMachine machine, VirtualMachinePowerState state)
        {
            if (machine.PowerState != state)
            {
                throw new InvalidOperationException($"The attempted operation cannot be performed in the current state ({machine.PowerState}).");
            }
        }

        private static bool FolderExists(VCenterInventory inventory, string path)
        {
            try
            {
                return inventory.FolderExists(path);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private Task<ProgressTask> Run(ConnectionInfo connectionInfo, Guid taskId, Guid mainTaskId, string text, Action<VCenterInventory> operation)
        {
            Report(taskId, new HypervisorProgressInfo { Text = text, TaskId = taskId, StartingTime = DateTime.UtcNow });
            try
            {
                VCenterInventory.Change(connectionInfo, inventory =>
                {
                    operation(inventory);
                    return true;
                });
            }
            catch (Exception e)
            {
                ReportFailure(taskId, e);
                throw;
            }

            return Task.FromResult(Finished(taskId, mainTaskId, text));
        }

        private ProgressTask Finished(Guid taskId, Guid mainTaskId, string text)
        {
            Report(taskId, new HypervisorProgressInfo { Text = text, Progress = 100, Completed = true, TaskId = taskId, FinishingTime = DateTime.UtcNow });
            var task = new ProgressTask(taskId)
            {
                MainTaskId = mainTaskId,
                Result = new AmTaskResult { ResultType = AmTaskResultType.Success, Message = text, TaskId = taskId.ToString() }
            };
            task.Finish();
            return task;
        }

        private void ReportFailure(Guid taskId, Exception exception)
        {
            Report(taskId, new HypervisorProgressInfo { Text = "Failed", Details = exception.Message, Failed = true, TaskId = taskId, FinishingTime = DateTime.UtcNow });
        }

        private void Report(Guid taskId, IProgressInfo progressInfo)
        {
            ProgressChanged?.Invoke(this, new AmProgressChangedEventArgs { ProgressId = taskId, ProgressInfo = progressInfo });
        }
    }
}
