// Stand-in for VmWareFileService, the vSphere datastore browser of a vCenter server, which this machine lacks.
// It logs in to the stand-in vCenter of stubs/VCenter.cs (setting "VCenter:File") and lists the folders of its
// datastores: no path gives the datastores ("[datastore1]"), a path ("[datastore1] images") gives its subfolders.
// A blank password is the one stored in the environment's Hypervisor plugin when the stored server is named, as for the vSphere file service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Stubs;
using AM.Web.Services.Hypervisors.Utilities;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Services.Hypervisors
{
    public class VmWareFileService : IVmWareFileService
    {
        public Task<IEnumerable<DataStoreFile>> GetDirectories(ConnectionInfo connectionInfo, Guid environmentId, string path)
        {
            return Task.FromResult(VCenterInventory.Read(connectionInfo.ResolveConnectionInfo(environmentId), inventory =>
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return inventory.DataStores.Select(d => new DataStoreFile { Name = d.Name, Path = $"[{d.Name}]" }).ToList();
                }

                var (store, folder) = VCenterInventory.Parse(path);
                var dataStore = inventory.DataStore(store).Name;
                return inventory.ListFolders(path)
                    .Select(f => new DataStoreFile { Name = f, Path = $"[{dataStore}] {(folder.Length == 0 ? f : folder + "/" + f)}" })
                    .ToList();
            }).AsEnumerable());
        }
    }
}
