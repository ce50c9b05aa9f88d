namespace AM.Web.ViewModels
{
    /// <summary>
    /// A virtual machine made from a stored virtual disk.
    /// </summary>
    public class VirtualMachineFromVmdkInfo : VirtualMachineInfo
    {
        /// <summary>
        /// The stored disk to use. The guest operating system is given separately below.
        /// </summary>
        public string VirtualDisk { get; set; }

        public string GuestOperatingSystem { get; set; }
    }
}
