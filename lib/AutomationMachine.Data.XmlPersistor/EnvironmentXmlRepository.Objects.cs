/*
 * Reads and writes the environment's packages, package categories, layers, collections, plugins
 * and imported files. Each kind is a list in its own config XML file. Readers load the list and
 * rebuild links by id, such as a package's category, a layer's packages and a collection's parent,
 * so some readers call others: collections load all packages and layers first. Writers copy links
 * back into their id fields, then Upsert or Remove changes the whole record by id and logs the
 * change for packages, layers and collections. Imported files live beside their package under
 * names that carry their id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AM.Data.WellKnown;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Types;

namespace AutomationMachine.Data.XmlPersistor
{
    public partial class EnvironmentXmlRepository
    {
        /// <summary>
        /// Kind names; each is also the name of the config file, without .xml, that holds that
        /// kind's list.
        /// </summary>
        private const string Packages = "Packages";
        private const string PackageCategories = "PackageCategories";
        private const string Layers = "Layers";
        private const string Collections = "Collections";
        private const string Plugins = "Plugins";

        /// <summary>
        /// Marks an object as belonging to this environment and returns the same object so the call
        /// can be chained.
        /// </summary>
        private T Own<T>(T businessObject) where T : BusinessBase
        {
            businessObject.EnvironmentInfo = new IdObject(EnvironmentId);
            return businessObject;
        }

        /// <summary>
        /// Maps kinds to the object type written to the change log; kinds not listed here, such as
        /// categories and plugins, are stored without a log entry.
        /// </summary>
        private static readonly Dictionary<string, string> RecordedKinds = new Dictionary<string, string>
        {
            { Packages, "Package" }, { Layers, "Layer" }, { Collections, "Collection" }
        };

        /// <summary>
        /// Replaces the first stored record with the same id, or appends the item if none has it.
        /// The created flag is set inside the change, so the log entry reads Created for a new id
        /// and Modified otherwise.
        /// </summary>
        private void Upsert<T>(string kind, T item) where T : BusinessBase
        {
            var created = false;
            Change<T>(kind, items =>
            {
                var index = items.FindIndex(i => i.Id == item.Id);
                created = index < 0;
                if (created)
                {
                    items.Add(item);
                }
                else
                {
                    items[index] = item;
                }
            });
            if (RecordedKinds.TryGetValue(kind, out var objectType))
            {
                RecordChange(objectType, item.Id, created ? "Created" : "Modified");
            }
        }

        /// <summary>
        /// Removes every record with the id; Deleted is logged even when no record matched.
        /// </summary>
        private void Remove<T>(string kind, Guid id) where T : BusinessBase
        {
            Change<T>(kind, items => items.RemoveAll(i => i.Id == id));
            if (RecordedKinds.TryGetValue(kind, out var objectType))
            {
                RecordChange(objectType, id, "Deleted");
            }
        }

        /// <summary>
        /// Parents are looked up in the same loaded list, so a parent id with no match leaves
        /// Parent null, and parents are the instances of the returned list.
        /// </summary>
        public IEnumerable<AmPackageCategory> GetAllPackageCategories()
        {
            var categories = LoadAll<AmPackageCategory>(PackageCategories);
            categories.ForEach(c =>
            {
                Own(c);
                c.Parent = categories.FirstOrDefault(p => p.Id == c.ParentId);
            });
            return categories;
        }

        public AmPackageCategory GetPackageCategory(Guid categoryId)
        {
            return GetAllPackageCategories().FirstOrDefault(c => c.Id == categoryId);
        }

        /// <summary>
        /// Walks from the category up through Parent, inserting each at the front so the root comes
        /// first: for C under B under A the result is A, B, C. The Contains check stops the walk on
        /// a parent loop, and an unknown id yields null rather than an empty list.
        /// </summary>
        public List<AmPackageCategory> GetPackageCategoriesWithParents(Guid categoryId)
        {
            var chain = new List<AmPackageCategory>();
            for (var category = GetPackageCategory(categoryId); category != null && !chain.Contains(category); category = category.Parent)
            {
                chain.Insert(0, category);
            }

            return chain.Any() ? chain : null;
        }

        /// <summary>
        /// The Parent object wins over a stored ParentId; ParentId is kept only when Parent is
        /// null.
        /// </summary>
        public void AddPackageCategory(AmPackageCategory category)
        {
            category.ParentId = category.Parent?.Id ?? category.ParentId;
            Upsert(PackageCategories, category);
        }

        public void DeletePackageCategory(Guid categoryId)
        {
            Remove<AmPackageCategory>(PackageCategories, categoryId);
        }

        /// <summary>
        /// Besides linking each package to its category, fills the template of every action item,
        /// including those in action sets nested at any depth.
        /// </summary>
        public List<AmPackage> GetAllPackages()
        {
            var categories = GetAllPackageCategories().ToList();
            var templates = GetActionItemTemplates().ToList();
            var packages = LoadAll<AmPackage>(Packages);
            foreach (var package in packages)
            {
                Own(package).PackageCategory = categories.FirstOrDefault(c => c.Id == package.CategoryId);
                package.Attach();
                foreach (var actionItem in AllActionSets(package.ActionSets).SelectMany(s => s.ActionItems))
                {
                    actionItem.ActionItemTemplate = templates.FirstOrDefault(t => t.Id == actionItem.TemplateId);
                }
            }

            return packages;
        }

        /// <summary>
        /// Flattens a tree of action sets depth-first, each set before the sets inside it.
        /// </summary>
        private static IEnumerable<AmActionSet> AllActionSets(IEnumerable<AmActionSet> actionSets)
        {
            return actionSets.SelectMany(s => new[] { s }.Concat(AllActionSets(s.ActionSets)));
        }

        public AmPackage GetPackage(Guid packageId)
        {
            return GetAllPackages().FirstOrDefault(p => p.Id == packageId);
        }

        /// <summary>
        /// The category id is always taken from PackageCategory, so a package without one is stored
        /// with Guid.Empty. IsNew is cleared only after the write returns.
        /// </summary>
        public void InsertPackage(AmPackage package, bool keepVersion = false)
        {
            package.CategoryId = package.PackageCategory?.Id ?? Guid.Empty;
            Upsert(Packages, Own(package));
            package.IsNew = false;
        }

        public void AddPackage(AmPackage package)
        {
            InsertPackage(package);
        }

        public void UpdatePackage(AmPackage package, bool newVersion)
        {
            if (newVersion)
            {
                package.Touch();
            }

            InsertPackage(package, true);
        }

        /// <summary>
        /// The copy gets a new id, a name ending in " - Copy" and version 1, and its variables take
        /// the new id as origin. The source's Files folder is copied under the new id before
        /// saving, and the copy is reread so the caller gets it with links rebuilt.
        /// </summary>
        public AmPackage DuplicatePackage(AmPackage package)
        {
            var copy = XmlStore.Clone(package);
            copy.Id = Guid.NewGuid();
            copy.Name = package.Name + " - Copy";
            copy.Version = new AMVersion(1, null);
            copy.PackageCategory = package.PackageCategory;
            Own(copy).Attach();
            copy.GlobalVariables.Concat(copy.PrivateVariables).ToList().ForEach(v => v.OriginId = copy.Id);
            var files = Path.Combine(PackageFolder(package.Id), "Files");
            if (Directory.Exists(files))
            {
                XmlPersistor.Dtap.DtapXmlRepository.CopyFolder(files, Path.Combine(PackageFolder(copy.Id), "Files"));
            }

            InsertPackage(copy);
            return GetPackage(copy.Id);
        }

        /// <summary>
        /// Removes the record, then the package's whole folder with its imported files.
        /// </summary>
        public void DeletePackage(Guid packageId)
        {
            Remove<AmPackage>(Packages, packageId);
            if (Directory.Exists(PackageFolder(packageId)))
            {
                Directory.Delete(PackageFolder(packageId), true);
            }
        }

        public List<AmLayer> GetAllLayers()
        {
            var packages = GetAllPackages();
            var layers = LoadAll<AmLayer>(Layers);
            foreach (var layer in layers)
            {
                Own(layer);
                Link(layer.LayerPackages, packages);
            }

            return layers;
        }

        /// <summary>
        /// Fills each entry's Package by id and drops entries whose package no longer exists, so
        /// later code can rely on Package not being null.
        /// </summary>
        private static void Link(List<AmEntityPackage> entityPackages, List<AmPackage> packages)
        {
            entityPackages.ForEach(p => p.Package = packages.FirstOrDefault(package => package.Id == p.PackageId));
            entityPackages.RemoveAll(p => p.Package == null);
        }

        public AmLayer GetLayer(Guid layerId)
        {
            return GetAllLayers().FirstOrDefault(l => l.Id == layerId);
        }

        public void InsertLayer(AmLayer layer)
        {
            Upsert(Layers, Own(layer));
            layer.IsNew = false;
        }

        public void UpdateLayer(AmLayer layer, bool newVersion)
        {
            if (newVersion)
            {
                layer.Touch();
            }

            InsertLayer(layer);
        }

        /// <summary>
        /// Parent and event map come from lists loaded in this call. Collection layers whose layer
        /// is gone are dropped like missing packages, and overridden variables get the collection
        /// as parent.
        /// </summary>
        public List<AmCollection> GetAllCollections()
        {
            var packages = GetAllPackages();
            var layers = GetAllLayers();
            var eventMaps = GetAllEventMaps();
            var collections = LoadAll<AmCollection>(Collections);
            foreach (var collection in collections)
            {
                Own(collection);
                collection.Parent = collections.FirstOrDefault(c => c.Id == collection.ParentId);
                collection.EventMap = eventMaps.FirstOrDefault(m => m.Id == collection.EventMapId);
                Link(collection.CollectionPackages, packages);
                collection.CollectionLayers.ForEach(l => l.Layer = layers.FirstOrDefault(layer => layer.Id == l.LayerId));
                collection.CollectionLayers.RemoveAll(l => l.Layer == null);
                collection.OverriddenVariables.ForEach(v => v.SetParent(collection));
            }

            return collections;
        }

        public AmCollection GetCollection(Guid collectionId)
        {
            return GetAllCollections().FirstOrDefault(c => c.Id == collectionId);
        }

        /// <summary>
        /// Links are copied back into their id fields first, since loaders resolve links from ids;
        /// a null link keeps the stored id.
        /// </summary>
        public void InsertCollection(AmCollection collection)
        {
            collection.ParentId = collection.Parent?.Id ?? collection.ParentId;
            collection.CollectionPackages.ForEach(p => p.PackageId = p.Package?.Id ?? p.PackageId);
            collection.CollectionLayers.ForEach(l => l.LayerId = l.Layer?.Id ?? l.LayerId);
            Upsert(Collections, Own(collection));
            collection.IsNew = false;
        }

        public void UpdateCollection(AmCollection collection, bool newVersion = false)
        {
            if (newVersion)
            {
                collection.Touch();
            }

            InsertCollection(collection);
        }

        public void DeleteCollection(Guid collectionId)
        {
            Remove<AmCollection>(Collections, collectionId);
        }

        public void DeleteLayer(Guid layerId)
        {
            Remove<AmLayer>(Layers, layerId);
        }

        /// <summary>
        /// A stored plugin wins over the well-known definition with the same id. When the id is
        /// well known, variables missing from the plugin are added from that definition; if neither
        /// source has the id, the result is null.
        /// </summary>
        public AmPlugin GetPlugin(Guid pluginId)
        {
            var wellKnown = WellKnown.Plugins.FirstOrDefault(p => p.Id == pluginId);
            var plugin = LoadAll<AmPlugin>(Plugins).FirstOrDefault(p => p.Id == pluginId)
                         ?? (wellKnown == null ? null : AmPlugin.FromWellKnown(wellKnown));
            if (plugin != null && wellKnown != null)
            {
                plugin.AddMissingVariables(wellKnown);
            }

            return plugin == null ? null : Own(plugin);
        }

        public void SavePlugin(AmPlugin plugin)
        {
            Upsert(Plugins, plugin);
        }

        public IEnumerable<AmActionItemTemplate> GetActionItemTemplates()
        {
            return WellKnown.ActionItemTemplates.Select(AmActionItemTemplate.FromWellKnown).ToList();
        }

        public AmActionItemTemplate GetActionItemTemplate(Guid templateId)
        {
            return GetActionItemTemplates().FirstOrDefault(t => t.Id == templateId);
        }

        /// <summary>
        /// Always the same two event maps, built from the well-known definitions; nothing is read
        /// from disk.
        /// </summary>
        public List<AmEventMap> GetAllEventMaps()
        {
            return new List<AmEventMap>
            {
                new AmEventMap { Id = WellKnown.EventMaps.DefaultEventMap.Id, Name = WellKnown.EventMaps.DefaultEventMap.Name },
                new AmEventMap { Id = WellKnown.EventMaps.GoldenImageEventMap.Id, Name = WellKnown.EventMaps.GoldenImageEventMap.Name }
            };
        }

        public IEnumerable<Filter> GetFilters()
        {
            return LoadAll<Filter>("Filters");
        }

        private string PackageFolder(Guid packageId)
        {
            return Path.Combine(GetEnvironmentPath(), "config", "packages", packageId.ToString());
        }

        /// <summary>
        /// Files of well-known plugins share the environment's config/files folder; every other id
        /// uses its package's Files folder.
        /// </summary>
        private string ImportedFolderOf(Guid packageGuid)
        {
            return WellKnown.Plugins.Any(p => p.Id == packageGuid)
                ? Path.Combine(GetEnvironmentPath(), "config", "files")
                : Path.Combine(PackageFolder(packageGuid), "Files");
        }

        /// <summary>
        /// The id goes between name and extension so equal names don't collide: setup.msi with id G
        /// becomes setup.G.msi, and a folder named Tools becomes Tools.G.zip.
        /// </summary>
        public string GetImportedFileSystemObjectPath(ImportedFileSystemObject fileSystemObject)
        {
            var extension = fileSystemObject is ImportedFolder ? ".zip" : Path.GetExtension(fileSystemObject.Name);
            return Path.Combine(ImportedFolderOf(fileSystemObject.PackageGuid),
                $"{Path.GetFileNameWithoutExtension(fileSystemObject.Name)}.{fileSystemObject.Id}{extension}");
        }

        public string GetImportedFileOrFolderPath(object variableValue)
        {
            return variableValue is ImportedFileSystemObject fileSystemObject ? GetImportedFileSystemObjectPath(fileSystemObject) : null;
        }

        /// <summary>
        /// An empty id gets a new one, and the copy overwrites any file already at the target path.
        /// </summary>
        public ImportedFileSystemObject ImportFile(string sourcePath, string extensionFilter, Guid packageGuid, Guid id)
        {
            var file = new ImportedFile
            {
                Id = id == Guid.Empty ? Guid.NewGuid() : id,
                Name = Path.GetFileName(sourcePath),
                PackageGuid = packageGuid,
                ExtensionFilter = extensionFilter
            };
            var target = GetImportedFileSystemObjectPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            System.IO.File.Copy(sourcePath, target, true);
            return file;
        }

        /// <summary>
        /// Trimming the trailing separator makes C:\src\Tools\ yield Tools. The old archive is
        /// deleted first because ZipFile.CreateFromDirectory fails on an existing file.
        /// </summary>
        public ImportedFileSystemObject ImportFolder(string sourcePath, Guid packageGuid, Guid id)
        {
            var folder = new ImportedFolder
            {
                Id = id == Guid.Empty ? Guid.NewGuid() : id,
                Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath)),
                PackageGuid = packageGuid
            };
            var target = GetImportedFileSystemObjectPath(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            System.IO.File.Delete(target);
            ZipFile.CreateFromDirectory(sourcePath, target);
            return folder;
        }

        public void DeleteImportedFile(ImportedFile file)
        {
            System.IO.File.Delete(GetImportedFileSystemObjectPath(file));
        }

        /// <summary>
        /// Media are shared by all environments: this folder sits in the central path, not in an
        /// environment's folder.
        /// </summary>
        public string GetMediaFolder()
        {
            return Path.Combine(GetCentralPath(), "media");
        }

        public string GetImportedMediaXmlPath(Guid mediaId)
        {
            return Domain.Models.Media.AmMediaInfo.GetMediaXmlPath(mediaId);
        }
    }
}
