/*
 * Plain data types for hypervisor objects: a virtual machine's name and address, its power state,
 * a disk's file and full names, and a datastore folder by name and path.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class VirtualMachine
    {
        public string Name { get; set; }

        public string IpAddress { get; set; }
    }

    public enum VirtualMachinePowerState
    {
        PoweredOff,
        PoweredOn
    }

    public class VirtualDiskInfo
    {
        public string FileName { get; set; }

        public string FullName { get; set; }
    }

    /// <summary>
    /// A folder on a datastore, as "[datastore] folder/subfolder".
    /// </summary>
    public class DataStoreFile
    {
        public string Name { get; set; }

        public string Path { get; set; }
    }
}
