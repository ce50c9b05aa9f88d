/*
 * Holds hypervisor resource names for selection. The default constructor starts every list empty.
 * From projects each collection of a VirtualMachineDetails onto its item Name.
 */
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Models.Imaging
{
    public class HypervisorResourcesModel
    {
        public List<string> Hosts { get; set; }
        public List<string> Storages { get; set; }
        public List<string> Networks { get; set; }
        public List<string> CreateFromOptions { get; set; }
        public List<string> GuestOperatingSystems { get; set; }
        public List<string> Templates { get; set; }

        /// <summary>
        /// This property is get-only, so only the constructor assigns it. Callers append messages
        /// to the list itself.
        /// </summary>
        public List<string> Errors { get; }

        public HypervisorResourcesModel()
        {
            Hosts = new List<string>();
            Storages = new List<string>();
            Networks = new List<string>();
            CreateFromOptions = new List<string>();
            GuestOperatingSystems = new List<string>();
            Templates = new List<string>();
            Errors = new List<string>();
        }

        /// <summary>
        /// The object initializer runs after the parameterless constructor, so each list it names
        /// is replaced, while Errors stays the empty list from the constructor. A null collection
        /// on virtualMachineDetails makes Select throw here.
        /// </summary>
        public static HypervisorResourcesModel From(VirtualMachineDetails virtualMachineDetails)
        {
            return new HypervisorResourcesModel()
            {
                Hosts = virtualMachineDetails.Hosts.Select(h=>h.Name).ToList(),
                Networks = virtualMachineDetails.Networks.Select(n=>n.Name).ToList(),
                Storages = virtualMachineDetails.DataStores.Select(ds=>ds.Name).ToList(),
                CreateFromOptions = virtualMachineDetails.CreateFromOptions.Select(cfo=>cfo.Name).ToList(),
                GuestOperatingSystems = virtualMachineDetails.GuestOperatingSystems.Select(gos=>gos.Name).ToList(),
                Templates = virtualMachineDetails.Templates.Select(t=>t.Name).ToList(),
            };
        }
    }
}
