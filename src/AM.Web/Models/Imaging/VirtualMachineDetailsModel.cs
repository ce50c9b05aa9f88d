/*
 * Named VM settings: sizing, host, storage, network, creation option, disk, guest OS with firmware
 * and secure boot, and template. Sizing and secure boot are nullable, so each may be left unset.
 */
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Models.Imaging
{
    public class VirtualMachineDetailsModel
    {
        public string VmName { get; set; }
        public int? Cpu { get; set; }
        public int? Memory { get; set; }
        public string Host { get; set; }
        public string Storage { get; set; }
        public string Network { get; set; }
        public string CreateFromOption { get; set; }
        public string VirtualDisk { get; set; }
        public string GuestOperatingSystem { get; set; }
        public string GuestOsFirmware { get; set; }
        public bool? EfiSecureBootEnabled { get; set; }
        public string Template { get; set; }
    }
}
