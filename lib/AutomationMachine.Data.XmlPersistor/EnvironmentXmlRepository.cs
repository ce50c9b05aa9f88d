/*
 * Keeps one repository per environment and gives it the paths and list storage the other parts
 * build on. Get checks the DTAP repository first and caches instances by environment id, so
 * callers of one environment share one instance until Forget drops it. Config lists are loaded,
 * saved and changed whole through XmlStore, one file per kind; computers are stored the same way,
 * while status, errors and maintenance state are read from files under monitoring.
 * DataManagerContainer wraps repositories in managers and tracks the current one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.XmlPersistor
{
    /// <summary>
    /// The objects of one environment, kept as XML files in the environment's folder of the central folder:
    /// config/{kind}.xml for the objects, monitoring/ for what the AM agents report.
    /// </summary>
    public partial class EnvironmentXmlRepository : IAMRepository
    {
        /// <summary>
        /// Shared by all callers; GetOrAdd returns the one stored instance per environment id even
        /// when calls race.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, EnvironmentXmlRepository> Repositories =
            new ConcurrentDictionary<Guid, EnvironmentXmlRepository>();

        public EnvironmentXmlRepository(Guid environmentId)
        {
            EnvironmentId = environmentId;
        }

        public Guid EnvironmentId { get; }

        public static string GetEnvironmentFolder(Guid environmentId)
        {
            return Path.Combine(DataFilePath.GetCentralPath(), environmentId.ToString());
        }

        /// <summary>
        /// The repository of an environment that the DTAP file holds, or null.
        /// </summary>
        public static EnvironmentXmlRepository Get(Guid environmentId)
        {
            // An environment missing from the DTAP file, or no DTAP repository at all, also drops
            // any cached instance, so an environment added again later gets a fresh one.
            if (AmRepository.GetDtapRepository()?.GetEnvironment(environmentId) == null)
            {
                Repositories.TryRemove(environmentId, out _);
                return null;
            }

            return Repositories.GetOrAdd(environmentId, id => new EnvironmentXmlRepository(id));
        }

        public static void Forget(Guid environmentId)
        {
            Repositories.TryRemove(environmentId, out _);
        }

        /// <summary>
        /// Forgetting first makes Get build a new instance instead of returning the cached one.
        /// </summary>
        public static EnvironmentXmlRepository RereadFromEnvironmentId(Guid environmentId, string unused)
        {
            Forget(environmentId);
            return Get(environmentId);
        }

        public string GetEnvironmentName()
        {
            return AmRepository.GetDtapRepository().GetEnvironment(EnvironmentId)?.Name;
        }

        /// <summary>
        /// For example kind Layers maps to {environment folder}/config/Layers.xml.
        /// </summary>
        protected string ConfigFile(string kind)
        {
            return Path.Combine(GetEnvironmentPath(), "config", kind + ".xml");
        }

        protected List<T> LoadAll<T>(string kind)
        {
            return XmlStore.Load<List<T>>(ConfigFile(kind));
        }

        protected void SaveAll<T>(string kind, List<T> items)
        {
            XmlStore.Save(ConfigFile(kind), items);
        }

        /// <summary>
        /// The kind's whole list is handed to the change action through XmlStore.Change; callers
        /// mutate that list in place.
        /// </summary>
        protected void Change<T>(string kind, Action<List<T>> change)
        {
            XmlStore.Change(ConfigFile(kind), change);
        }

        public Environment GetEnvironment()
        {
            var packages = GetAllPackages().Select(p => new Package { Id = p.Id, Name = p.Name }).ToList();
            // First cannot miss here, because GetAllLayers and GetAllCollections already dropped
            // entries whose package or layer is gone.
            PackageEntry Entry(AmEntityPackage p) => new PackageEntry { Package = packages.First(package => package.Id == p.PackageId), OrderNumber = p.OrderNumber };
            var layers = GetAllLayers().Select(l => new Layer { Id = l.Id, Name = l.Name, Packages = l.LayerPackages.Select(Entry).ToList() }).ToList();
            var amCollections = GetAllCollections();
            var collections = amCollections.Select(c => new Collection
            {
                Id = c.Id,
                Name = c.Name,
                EventMapId = c.EventMapId,
                Packages = c.CollectionPackages.Select(Entry).ToList(),
                Layers = c.CollectionLayers.Select(l => new LayerEntry { Layer = layers.First(layer => layer.Id == l.LayerId), OrderNumber = l.OrderNumber }).ToList(),
                OverriddenVariables = c.OverriddenVariables.Select(v => new OverriddenVariable { Id = v.Id, ParentId = v.OriginId, Value = v.Value }).ToList()
            }).ToList();
            // Parents are set in a second pass, once every collection exists, by looking up each
            // one's ParentId on its source object.
            collections.ForEach(c => c.Parent = collections.FirstOrDefault(p => p.Id == amCollections.First(a => a.Id == c.Id).ParentId));
            return new Environment
            {
                Id = EnvironmentId, Name = GetEnvironmentName(), Computers = GetAllComputers(), Packages = packages, Layers = layers, Collections = collections
            };
        }

        public string GetEnvironmentPath()
        {
            return GetEnvironmentFolder(EnvironmentId);
        }

        public string GetCentralPath()
        {
            return DataFilePath.GetCentralPath();
        }

        public AmComputer GetComputer(Guid computerId)
        {
            return GetAllComputers().FirstOrDefault(c => c.Id == computerId);
        }

        /// <summary>
        /// The environment id is filled on load from this repository, not from the file.
        /// </summary>
        public List<AmComputer> GetAllComputers()
        {
            var computers = LoadAll<AmComputer>("Computers");
            computers.ForEach(c => c.EnvironmentId = EnvironmentId);
            return computers;
        }

        public void AddComputer(AmComputer computer)
        {
            Change<AmComputer>("Computers", computers => computers.Add(computer));
        }

        public void UpdateComputer(AmComputer computer)
        {
            Change<AmComputer>("Computers", computers => computers[computers.FindIndex(c => c.Id == computer.Id)] = computer);
        }

        public void DeleteComputer(Guid computerId)
        {
            Change<AmComputer>("Computers", computers => computers.RemoveAll(c => c.Id == computerId));
        }

        private string SystemFolder(Guid computerId)
        {
            return Path.Combine(GetEnvironmentPath(), "monitoring", "systems", computerId.ToString());
        }

        /// <summary>
        /// Each XML file in the errors folder becomes one error holding its whole text; without an
        /// errors folder the Errors list stays as loaded from Status.xml.
        /// </summary>
        public DashboardComputer ReadComputerStatus(Guid computerId)
        {
            var computer = XmlStore.Load<DashboardComputer>(Path.Combine(SystemFolder(computerId), "Status.xml"));
            var errors = Path.Combine(SystemFolder(computerId), "errors");
            if (Directory.Exists(errors))
            {
                computer.Errors.AddRange(Directory.GetFiles(errors, "*.xml").Select(f => new DashboardError { Value = File.ReadAllText(f) }));
            }

            return computer;
        }

        /// <summary>
        /// Reads the status and only counts the error files, without reading them.
        /// </summary>
        public ComputerStatus ReadComputerStatusOptimized(Guid computerId)
        {
            var errors = Path.Combine(SystemFolder(computerId), "errors");
            return new ComputerStatus
            {
                Status = XmlStore.Load<DashboardComputer>(Path.Combine(SystemFolder(computerId), "Status.xml")).Status,
                ErrorsCount = Directory.Exists(errors) ? Directory.GetFiles(errors, "*.xml").Length : 0
            };
        }

        private string MaintenanceFolder(Guid collectionId)
        {
            return Path.Combine(GetEnvironmentPath(), "monitoring", "collections", collectionId.ToString(), "maintenance");
        }

        /// <summary>
        /// A computer with no maintenance file reports an empty status rather than null.
        /// </summary>
        public MaintenanceStatus ReadComputerMaintenanceStatus(Guid collectionId, Guid computerId)
        {
            var file = Path.Combine(MaintenanceFolder(collectionId), computerId + ".xml");
            return File.Exists(file) ? XmlStore.Load<MaintenanceStatus>(file) : new MaintenanceStatus { Status = string.Empty };
        }

        /// <summary>
        /// Deleting the collection's maintenance folder clears the maintenance state of all its
        /// computers at once.
        /// </summary>
        public void ResetMaintenance(Guid collectionId)
        {
            lock (MaintenanceLock) // computers of one collection are reset side by side
            {
                if (Directory.Exists(MaintenanceFolder(collectionId)))
                {
                    Directory.Delete(MaintenanceFolder(collectionId), true);
                }
            }
        }

        /// <summary>
        /// Static, so the lock holds across every repository instance.
        /// </summary>
        private static readonly object MaintenanceLock = new object();

        /// <summary>
        /// Reads only ids and names, so no collection links are rebuilt.
        /// </summary>
        public virtual string GetCollectionName(Guid collectionId)
        {
            return LoadAll<NamedRecord>("Collections").FirstOrDefault(c => c.Id == collectionId)?.Name;
        }

        /// <summary>
        /// The id and name of a stored object, read without the rest of it.
        /// </summary>
        [XmlType("AmCollection")]
        public class NamedRecord
        {
            /// <summary>
            /// XmlSerializer ignores the other elements of the stored record.
            /// </summary>
            public Guid Id { get; set; }

            public string Name { get; set; }
        }
    }

    /// <summary>
    /// Only holds the repository it was built with.
    /// </summary>
    public class EnvironmentManager : IEnvironmentManager
    {
        public EnvironmentManager(IAMRepository repository)
        {
            Repository = repository;
        }

        public static IEnvironmentManager GetEnvironmentManager(Types.AMObject environment, IAMRepository repository)
        {
            return new EnvironmentManager(repository);
        }

        public IAMRepository Repository { get; }
    }

    /// <summary>
    /// Hands out the manager of each environment that the DTAP file holds.
    /// </summary>
    public class DataManagerContainer : IDataManagerContainer
    {
        /// <summary>
        /// Managers handed to Register, keyed by environment id.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IEnvironmentManager> _registered = new ConcurrentDictionary<Guid, IEnvironmentManager>();

        public IEnvironmentManager Current { get; private set; }

        /// <summary>
        /// A registered manager is reused only when it wraps the very instance Get returns now;
        /// after Forget or a reread a new, unregistered manager is made. Either way it becomes
        /// Current, while an unknown environment gives null and leaves Current unchanged.
        /// </summary>
        public IEnvironmentManager GetById(Guid environmentId)
        {
            var repository = EnvironmentXmlRepository.Get(environmentId);
            if (repository == null)
            {
                return null;
            }

            Current = _registered.TryGetValue(environmentId, out var manager) && manager.Repository == repository
                ? manager
                : new EnvironmentManager(repository);
            return Current;
        }

        public IAmDtapRepository GetEnvironmentsRepository()
        {
            return AmRepository.GetDtapRepository();
        }

        /// <summary>
        /// Only managers over an EnvironmentXmlRepository are stored by id, but any manager becomes
        /// Current.
        /// </summary>
        public void Register(IEnvironmentManager manager)
        {
            if (manager.Repository is EnvironmentXmlRepository repository)
            {
                _registered[repository.EnvironmentId] = manager;
            }

            Current = manager;
        }
    }
}
