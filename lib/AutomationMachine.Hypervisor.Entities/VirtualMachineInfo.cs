using System;

namespace AutomationMachine.Hypervisor.Entities
{
    /// <summary>
    /// What a virtual machine is to be made of (create, copy, detach, move and delete operations).
    /// </summary>
    public class VirtualMachineInfo
    {
        public string Name { get; set; }

        public Guid MainTaskId { get; set; }

        public Guid TaskId { get; set; }

        public string CreateFromOptionName { get; set; }

        public string VirtualDiskName { get; set; }

        public string GuestOperatingSystemName { get; set; }

        public GuestOsFirmwareType GuestOperatingSystemFirmware { get; set; }

        public bool IsEfiBootEnabled { get; set; }

        public VirtualMachineTemplate Template { get; set; }

        public string Host { get; set; }

        public string NetworkName { get; set; }

        public string DataStoreName { get; set; }

        public int CpuNum { get; set; }

        public int MemoryMb { get; set; }
    }

    public class VirtualMachineTemplate
    {
        public string Name { get; set; }
    }

    public enum GuestOsFirmwareType
    {
        Bios,
        Efi
    }

    /// <summary>
    /// What a new virtual machine is made from: a template or a virtual disk.
    /// </summary>
    public class CreateFromOption
    {
        public static readonly CreateFromOption Template = new CreateFromOption("Template");

        public static readonly CreateFromOption VirtualDisk = new CreateFromOption("VirtualDisk");

        private CreateFromOption(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
