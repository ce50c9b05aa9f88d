/*
 * Keeps DTAP chains, environments and AM server records in one XML file. Load reads the whole file
 * and Change rewrites it, both under the per-file lock that XmlStore gives. Chains are stored as
 * records holding environment ids, and ToDtapChain and Environments rebuild chain objects from
 * them by attaching each found environment to its chain. Environment folders on disk follow the
 * data: adding copies the cloned-from folder, and deleting removes the folder after the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.XmlPersistor.Dtap
{
    /// <summary>
    /// Holds only environment ids, so DtapData.Environments stays the single stored copy of each
    /// environment.
    /// </summary>
    public class DtapChainRecord
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<Guid> EnvironmentIds { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// The content of DTAP/Dtap.xml in the central folder.
    /// </summary>
    public partial class DtapData
    {
        public List<AmEnvironment> Environments { get; set; } = new List<AmEnvironment>();
        public List<DtapChainRecord> DtapChains { get; set; } = new List<DtapChainRecord>();
        public List<AmServer> AmServers { get; set; } = new List<AmServer>();
    }

    /// <summary>
    /// Keeps the tenants, environments and server settings in DTAP/Dtap.xml under the central folder. A fresh
    /// central folder gets the template environment and a first tenant.
    /// </summary>
    public partial class DtapXmlRepository : IAmDtapRepository
    {
        public static string GetDtapFolder()
        {
            return Path.Combine(DataFilePath.GetCentralPath(), "DTAP");
        }

        /// <summary>
        /// A property, so the path is built from the central folder on every use.
        /// </summary>
        private static string DtapFile => Path.Combine(GetDtapFolder(), "Dtap.xml");

        private static DtapData Load()
        {
            lock (XmlStore.LockOf(DtapFile))
            {
                // First use writes the template environment and a default chain with no
                // environment ids, then creates the template's folder.
                if (!File.Exists(DtapFile))
                {
                    var template = new AmEnvironment
                    {
                        Id = AmEnvironment.TemplateEnvironmentId,
                        Name = "Template",
                        Prefix = "TPL",
                        Description = "The environment that new environments are cloned from",
                        Type = EnvironmentType.Development
                    };
                    var data = new DtapData();
                    data.Environments.Add(template);
                    data.DtapChains.Add(new DtapChainRecord { Id = Guid.NewGuid(), Name = "Default", Description = "The first tenant" });
                    XmlStore.Save(DtapFile, data);
                    Directory.CreateDirectory(EnvironmentXmlRepository.GetEnvironmentFolder(template.Id));
                }

                // Read from disk even right after creating it, so each call gets a fresh object
                // graph. Edits to that graph are lost unless they go through Change.
                return XmlStore.Load<DtapData>(DtapFile);
            }
        }

        private static void Change(Action<DtapData> change)
        {
            lock (XmlStore.LockOf(DtapFile))
            {
                // Load takes the same lock again. The C# lock lets the holding thread re-enter, so
                // this does not block. Holding the lock across read, change and save stops two
                // changes in this process from overwriting each other.
                var data = Load();
                change(data);
                XmlStore.Save(DtapFile, data);
            }
        }

        private static AmDtapChain ToDtapChain(DtapChainRecord record, DtapData data)
        {
            var chain = new AmDtapChain { Id = record.Id, Name = record.Name, Description = record.Description };
            // Ids with no matching environment are skipped. SetParent alters the environment
            // object from data, so that same object is both in the chain and in data.Environments.
            foreach (var environment in record.EnvironmentIds.Select(id => data.Environments.FirstOrDefault(e => e.Id == id)).Where(e => e != null))
            {
                environment.SetParent(chain);
                chain.Environments.Add(environment);
            }

            return chain;
        }

        private static IEnumerable<AmEnvironment> Environments(DtapData data)
        {
            // Chained environments come first, in chain order, then every environment in no chain,
            // such as the template as first written.
            var chains = data.DtapChains.Select(c => ToDtapChain(c, data)).ToList();
            return chains.SelectMany(c => c.Environments)
                         .Concat(data.Environments.Where(e => chains.All(c => c.Environments.All(ce => ce.Id != e.Id))));
        }

        public AmDtapChain GetDtapChain(Guid dtapId)
        {
            // Rebuilds every chain to find one, and gives null for an unknown id.
            return GetAllDtapChains().FirstOrDefault(c => c.Id == dtapId);
        }

        public IEnumerable<AmDtapChain> GetAllDtapChains()
        {
            var data = Load();
            return data.DtapChains.Select(c => ToDtapChain(c, data)).ToList();
        }

        public AmDtapChain GetAmDtapChainByEnvironmentId(Guid environmentId)
        {
            // Gives null for an environment in no chain.
            return GetAllDtapChains().FirstOrDefault(c => c.Environments.Any(e => e.Id == environmentId));
        }

        public void AddDtapChain(AmDtapChain dtapChain)
        {
            // Only the ids are stored, so the environments themselves must be added through
            // AddEnvironment. Other chains keep any ids they already hold.
            Change(data => data.DtapChains.Add(new DtapChainRecord
            {
                Id = dtapChain.Id,
                Name = dtapChain.Name,
                Description = dtapChain.Description,
                EnvironmentIds = dtapChain.Environments.Select(e => e.Id).ToList()
            }));
        }

        public void EditDtapChain(AmDtapChain dtapChain)
        {
            Change(data =>
            {
                // First throws when no chain has this id. The throw happens inside Change before
                // the save, so the file is unchanged.
                var record = data.DtapChains.First(c => c.Id == dtapChain.Id);
                record.Name = dtapChain.Name;
                record.Description = dtapChain.Description;
                record.EnvironmentIds = dtapChain.Environments.Select(e => e.Id).ToList();
                // Moves environments between chains: any id now in this chain is removed from
                // every other chain. For example, if chain A held e1 and e2 and chain B is edited
                // to list e2, A keeps only e1.
                foreach (var other in data.DtapChains.Where(c => c != record))
                {
                    other.EnvironmentIds.RemoveAll(id => record.EnvironmentIds.Contains(id));
                }
            });
        }

        public void DeleteDtapChain(Guid dtapId)
        {
            // Removes only the chain record, so its environments stay and are listed as unchained.
            Change(data => data.DtapChains.RemoveAll(c => c.Id == dtapId));
        }

        public IEnumerable<AmEnvironment> GetAllEnvironments(bool includeTemplates = true)
        {
            return Environments(Load())
                .Where(e => includeTemplates || !AmEnvironment.IsTemplateEnvironmentGuid(e.Id.ToString()))
                .ToList();
        }

        public AmEnvironment GetEnvironment(Guid environmentId)
        {
            return Environments(Load()).FirstOrDefault(e => e.Id == environmentId);
        }

        public void AddEnvironment(AmEnvironment environment)
        {
            var folder = EnvironmentXmlRepository.GetEnvironmentFolder(environment.Id);
            // A clone first gets the source folder's content. CopyFolder skips a missing source,
            // and the new folder is then created empty.
            if (environment.ClonedFrom != Guid.Empty)
            {
                CopyFolder(EnvironmentXmlRepository.GetEnvironmentFolder(environment.ClonedFrom), folder);
            }

            Directory.CreateDirectory(folder);
            Change(data =>
            {
                data.Environments.Add(environment);
                // Joins the chain that the environment's parent names. With no parent, or with an
                // unknown chain id, the environment is stored in no chain.
                data.DtapChains.FirstOrDefault(c => c.Id == environment.Parent?.Id)?.EnvironmentIds.Add(environment.Id);
            });
        }

        public void EditEnvironment(AmEnvironment environment)
        {
            Change(data =>
            {
                // An unknown id gives -1, so the indexer throws before the save and the file is
                // unchanged.
                var index = data.Environments.FindIndex(e => e.Id == environment.Id);
                data.Environments[index] = environment;
            });
        }

        public void DeleteEnvironment(Guid environmentId)
        {
            // Checked before any change, so the template's record and folder are left in place.
            if (AmEnvironment.IsTemplateEnvironmentGuid(environmentId.ToString()))
            {
                throw new InvalidOperationException("The template environment cannot be deleted.");
            }

            Change(data =>
            {
                // An unknown id throws before the save, and the folder step below is never
                // reached.
                if (data.Environments.RemoveAll(e => e.Id == environmentId) == 0)
                {
                    throw new ArgumentException($"Environment {environmentId} does not exist.");
                }

                data.DtapChains.ForEach(c => c.EnvironmentIds.Remove(environmentId));
            });
            // The folder and all its content go only after the record has been saved.
            var folder = EnvironmentXmlRepository.GetEnvironmentFolder(environmentId);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        public void RefreshEnvironment(Guid environmentId)
        {
            EnvironmentXmlRepository.Forget(environmentId);
        }

        public List<AmServer> GetAmServers()
        {
            // The list comes from a fresh Load, so changing it does not change the file.
            return Load().AmServers;
        }

        public void AddAmServer(AmServer server)
        {
            // An empty id is replaced here, and the caller's object keeps the new id.
            if (server.Id == Guid.Empty)
            {
                server.Id = Guid.NewGuid();
            }

            Change(data => data.AmServers.Add(server));
        }

        public void EditAmServer(AmServer server)
        {
            // An unknown id gives -1 from FindIndex, so the indexer throws and nothing is saved.
            Change(data => data.AmServers[data.AmServers.FindIndex(s => s.Id == server.Id)] = server);
        }

        public void DeleteAmServer(Guid serverId)
        {
            Change(data => data.AmServers.RemoveAll(s => s.Id == serverId));
        }

        /// <summary>
        /// Copies only when the source exists and otherwise does nothing.
        /// </summary>
        internal static void CopyFolder(string source, string target)
        {
            if (Directory.Exists(source))
            {
                DirectoryUtilities.CopyDirectory(source, target, null, null);
            }
        }
    }
}
