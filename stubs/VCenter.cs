// Stand-in for a VMware vCenter server (its inventory and its login), which this machine lacks. The inventory
// is kept in the JSON file that the setting "VCenter:File" names; VmWareVimService and VmWareFileService read
// and change it as the vSphere API would change the vCenter's. Paths on datastores are written as vSphere
// writes them: "[datastore1] images/win2019.vmdk".
//   { "Server": "vcenter.amlab.local", "User": "administrator@vsphere.local", "Password": "...",
//     "IpAddress": "127.0.0.1", "InstanceUuid": "...",
//     "Hosts": [ "esx01.amlab.local" ], "Networks": [ "VM Network" ], "GuestOperatingSystems": [ "windows2019srv_64Guest" ],
//     "DataStores": [ { "Name": "datastore1", "Folders": [ "images", "templates" ], "Files": [ "images/win2019.vmdk" ] } ],
//     "Machines": [ { "Id": "vm-1001", "Name": "W2019-TPL", "IsTemplate": true, "Host": "esx01.amlab.local",
//                     "DataStore": "datastore1", "Network": "VM Network", "GuestOperatingSystem": "windows2019srv_64Guest",
//                     "Firmware": "Efi", "CpuNum": 2, "MemoryMb": 4096, "PowerState": "PoweredOff", "IpAddress": null,
//                     "Disks": [ "[datastore1] templates/W2019-TPL.vmdk" ], "Snapshots": [] } ] }
// "IpAddress" is the address given to each machine that is created (default 127.0.0.1); a machine reports its
// address only while it is powered on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutomationMachine.Hypervisor.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AM.Stubs
{
    public class VCenterInventory
    {
        private static readonly object FileLock = new object();

        public string Server { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string IpAddress { get; set; }
        public string InstanceUuid { get; set; }
        public List<string> Hosts { get; set; } = new List<string>();
        public List<string> Networks { get; set; } = new List<string>();
        public List<string> GuestOperatingSystems { get; set; } = new List<string>();
        public List<VCenterDataStore> DataStores { get; set; } = new List<VCenterDataStore>();
        public List<VCenterMachine> Machines { get; set; } = new List<VCenterMachine>();

        private static string FilePath()
        {
            var file = StandInSettings.Get("VCenter:File");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new InvalidOperationException("No vCenter inventory: the setting VCenter:File names no file.");
            }

            return file;
        }

        public static VCenterInventory Load()
        {
            lock (FileLock)
            {
                return JsonConvert.DeserializeObject<VCenterInventory>(File.ReadAllText(FilePath())) ?? new VCenterInventory();
            }
        }

        /// <summary>
        /// Changes the inventory without a login (for the other stand-ins, e.g. a machine that shuts itself down).
        /// </summary>
        public static T Update<T>(Func<VCenterInventory, T> change)
        {
            lock (FileLock)
            {
                var inventory = Load();
                var result = change(inventory);
                var file = FilePath();
                var temp = file + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(inventory, Formatting.Indented));
                File.Move(temp, file, true);
                return result;
            }
        }

        /// <summary>
        /// Logs in with the connection's server and credentials, then reads the inventory.
        /// </summary>
        public static T Read<T>(ConnectionInfo connectionInfo, Func<VCenterInventory, T> read)
        {
            var inventory = Load();
            inventory.Login(connectionInfo);
            return read(inventory);
        }

        /// <summary>
        /// Logs in with the connection's server and credentials, then changes the inventory.
        /// </summary>
        public static T Change<T>(ConnectionInfo connectionInfo, Func<VCenterInventory, T> change)
        {
            return Update(inventory =>
            {
                inventory.Login(connectionInfo);
                return change(inventory);
            });
        }

        private void Login(ConnectionInfo connectionInfo)
        {
            if (connectionInfo == null || string.IsNullOrEmpty(connectionInfo.Server)
                || !string.Equals(HostName(connectionInfo.Server), HostName(Server), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Could not connect to the vCenter server '{connectionInfo?.Server}': no such host is known.");
            }

            if (!string.Equals(connectionInfo.User, User, StringComparison.OrdinalIgnoreCase) || connectionInfo.Password != Password)
            {
                throw new InvalidOperationException("Cannot complete login due to an incorrect user name or password.");
            }
        }

        public static string HostName(string server)
        {
            server = (server ?? string.Empty).Trim();
            if (Uri.TryCreate(server, UriKind.Absolute, out var uri) && server.Contains("://"))
            {
                return uri.Host;
            }

            return server.Split('/')[0].Split(':')[0];
        }

        public VCenterMachine Machine(string name)
        {
            return Machines.FirstOrDefault(m => !m.IsTemplate && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Virtual machine '{name}' was not found.");
        }

        public VCenterMachine Template(string name)
        {
            return Machines.FirstOrDefault(m => m.IsTemplate && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Template '{name}' was not found.");
        }

        public string NewMachineId()
        {
            var numbers = Machines.Select(m => int.TryParse((m.Id ?? string.Empty).Replace("vm-", string.Empty), out var n) ? n : 0);
            return "vm-" + (numbers.DefaultIfEmpty(1000).Max() + 1);
        }

        public static string Combine(string folderPath, string fileName)
        {
            return $"{(folderPath ?? string.Empty).TrimEnd('/')}/{fileName}";
        }

        public static string FileName(string path)
        {
            return Parse(path).Path.Split('/').Last();
        }

        /// <summary>
        /// Splits "[datastore] folder/file" into the datastore's name and the path on it.
        /// </summary>
        public static (string DataStore, string Path) Parse(string path)
        {
            path = (path ?? string.Empty).Trim();
            var end = path.IndexOf(']');
            if (!path.StartsWith("[") || end < 0)
            {
                throw new InvalidOperationException($"Invalid datastore path '{path}'.");
            }

            var onStore = string.Join("/", path.Substring(end + 1).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)).Trim();
            return (path.Substring(1, end - 1), onStore);
        }

        public VCenterDataStore DataStore(string name)
        {
            return DataStores.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Datastore '{name}' was not found.");
        }

        public bool FolderExists(string folderPath)
        {
            var (store, folder) = Parse(folderPath);
            return DataStores.Any(d => string.Equals(d.Name, store, StringComparison.OrdinalIgnoreCase)) && DataStore(store).HasFolder(folder);
        }

        public bool FileExists(string path)
        {
            var (store, file) = Parse(path);
            return DataStores.Any(d => string.Equals(d.Name, store, StringComparison.OrdinalIgnoreCase)) && DataStore(store).IndexOfFile(file) >= 0;
        }

        public List<string> ListFiles(string folderPath)
        {
            var (store, folder) = Parse(folderPath);
            var dataStore = DataStore(store);
            if (!dataStore.HasFolder(folder))
            {
                throw new InvalidOperationException($"File {folderPath} was not found.");
            }

            var prefix = folder.Length == 0 ? string.Empty : folder + "/";
            return dataStore.Files
                .Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && f.IndexOf('/', prefix.Length) < 0)
                .Select(f => f.Substring(prefix.Length))
                .ToList();
        }

        public List<string> ListFolders(string folderPath)
        {
            var (store, folder) = Parse(folderPath);
            var dataStore = DataStore(store);
            if (!dataStore.HasFolder(folder))
            {
                throw new InvalidOperationException($"File {folderPath} was not found.");
            }

            var prefix = folder.Length == 0 ? string.Empty : folder + "/";
            var folders = dataStore.Folders.Select(f => f + "/").Concat(dataStore.Files)
                .Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && f.IndexOf('/', prefix.Length) > prefix.Length)
                .Select(f => f.Substring(prefix.Length, f.IndexOf('/', prefix.Length) - prefix.Length));
            return folders.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f).ToList();
        }

        public void AddFile(string path)
        {
            var (store, file) = Parse(path);
            var dataStore = DataStore(store);
            if (dataStore.IndexOfFile(file) >= 0)
            {
                throw new InvalidOperationException($"Cannot complete the operation because the file or folder {path} already exists.");
            }

            dataStore.Files.Add(file);
        }

        public void DeleteFile(string path)
        {
            var (store, file) = Parse(path);
            var dataStore = DataStores.FirstOrDefault(d => string.Equals(d.Name, store, StringComparison.OrdinalIgnoreCase));
            var index = dataStore?.IndexOfFile(file) ?? -1;
            if (index < 0)
            {
                throw new InvalidOperationException($"File {path} was not found.");
            }

            if (Machines.Any(m => m.Disks.Any(d => SamePath(d, path))))
            {
                throw new InvalidOperationException($"Cannot delete the file {path}: it is in use by a virtual machine.");
            }

            dataStore.Files.RemoveAt(index);
        }

        /// <summary>
        /// Datastore files are kept only as names, so a copy here just checks that the source is
        /// listed and adds the destination's name (failing if it exists); vSphere's datastore copy
        /// also writes the file's contents.
        /// </summary>
        public void CopyFile(string source, string destination)
        {
            if (!FileExists(source))
            {
                throw new InvalidOperationException($"File {source} was not found.");
            }

            AddFile(destination);
        }

        public void MoveFile(string source, string destination)
        {
            // MoveFile is a name copy followed by a delete, so nothing is transferred.
            CopyFile(source, destination);
            DeleteFile(source);
        }

        /// <summary>
        /// Deletes a machine's folder ("[datastore] machine name") with the files in it.
        /// </summary>
        public void DeleteFolder(string folderPath)
        {
            var (store, folder) = Parse(folderPath);
            var dataStore = DataStores.FirstOrDefault(d => string.Equals(d.Name, store, StringComparison.OrdinalIgnoreCase));
            // An unknown datastore or an empty folder path returns without error and deletes
            // nothing, whereas vSphere's DeleteDatastoreFile fails with FileNotFound for a path it
            // cannot find.
            if (dataStore == null || folder.Length == 0)
            {
                return;
            }

            foreach (var file in dataStore.Files.Where(f => f.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                DeleteFile($"[{dataStore.Name}] {file}");
            }

            dataStore.Folders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase) || f.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));
        }

        public static bool SamePath(string a, string b)
        {
            var x = Parse(a);
            var y = Parse(b);
            return string.Equals(x.DataStore, y.DataStore, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Path, y.Path, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class VCenterDataStore
    {
        public string Name { get; set; }
        public List<string> Folders { get; set; } = new List<string>();
        public List<string> Files { get; set; } = new List<string>();

        public bool HasFolder(string folder)
        {
            return folder.Length == 0
                || Folders.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase))
                || Folders.Concat(Files).Any(f => f.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));
        }

        public int IndexOfFile(string file)
        {
            return Files.FindIndex(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class VCenterMachine
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsTemplate { get; set; }
        public string Host { get; set; }
        public string DataStore { get; set; }
        public string Network { get; set; }
        public string GuestOperatingSystem { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public GuestOsFirmwareType Firmware { get; set; }
        public bool EfiSecureBoot { get; set; }
        public int CpuNum { get; set; }
        public int MemoryMb { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public VirtualMachinePowerState PowerState { get; set; }
        public string IpAddress { get; set; }
        public List<string> Disks { get; set; } = new List<string>();
        public List<string> Snapshots { get; set; } = new List<string>();
    }
}
