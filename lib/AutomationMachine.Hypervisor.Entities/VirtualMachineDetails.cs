/*
 * Lists the hosts, networks, datastores, creation sources, guest systems and templates for a new
 * virtual machine. Every list starts empty rather than null, so callers can add items or iterate
 * without null checks.
 */
using System.Collections.Generic;

namespace AutomationMachine.Hypervisor.Entities
{
    /// <summary>
    /// The resources of a hypervisor that a new virtual machine can use.
    /// </summary>
    public class VirtualMachineDetails
    {
        public List<HypervisorResource> Hosts { get; set; } = new List<HypervisorResource>();

        public List<HypervisorResource> Networks { get; set; } = new List<HypervisorResource>();

        public List<HypervisorResource> DataStores { get; set; } = new List<HypervisorResource>();

        public List<CreateFromOption> CreateFromOptions { get; set; } = new List<CreateFromOption>();

        public List<HypervisorResource> GuestOperatingSystems { get; set; } = new List<HypervisorResource>();

        public List<VirtualMachineTemplate> Templates { get; set; } = new List<VirtualMachineTemplate>();
    }

    public class HypervisorResource
    {
        /// <summary>
        /// A name is the only thing that identifies each resource.
        /// </summary>
        public string Name { get; set; }
    }
}
