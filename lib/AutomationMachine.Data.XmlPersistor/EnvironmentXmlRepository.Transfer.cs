/*
 * Moves packages, layers and collections between environments through a zip archive. Export
 * gathers the object with everything it needs, writes a manifest and one XML list per kind, then
 * each package's folder under packages/{id}/ and, on request, media under media/{id}/. Reading the
 * manifest marks which listed objects already exist here. An import then upserts categories,
 * packages with their files, layers and collections, and last extracts media, skipping excluded
 * ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using AutomationMachine.Data.Domain.Actions.Import;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Threading;
using AutomationMachine.Data.Types.Import;

namespace AutomationMachine.Data.XmlPersistor
{
    /// <summary>
    /// Export of a package, layer or collection, with what it needs, to an archive; and import of such an archive.
    /// The archive holds Manifest.xml, the objects' XML files, the packages' imported files and, on request, the media.
    /// </summary>
    public partial class EnvironmentXmlRepository
    {
        private const string ManifestEntry = "Manifest.xml";

        /// <summary>
        /// Serializes one object as a new entry; the entry stream is closed before returning, as an
        /// archive in create mode allows only one open entry at a time.
        /// </summary>
        internal static void Write<T>(ZipArchive zip, string entryName, T data)
        {
            using var stream = zip.CreateEntry(entryName).Open();
            new XmlSerializer(typeof(T)).Serialize(stream, data);
        }

        /// <summary>
        /// A missing entry reads as a new T, so an archive without, say, Layers.xml imports no
        /// layers instead of failing.
        /// </summary>
        private static T Read<T>(ZipArchive zip, string entryName) where T : new()
        {
            var entry = zip.GetEntry(entryName);
            if (entry == null)
            {
                return new T();
            }

            using var stream = entry.Open();
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// Stores every file under the folder, at any depth, as prefix plus its relative path with
        /// forward slashes; a missing folder adds nothing.
        /// </summary>
        internal static void AddFolder(ZipArchive zip, string folder, string prefix)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                zip.CreateEntryFromFile(file, prefix + Path.GetRelativePath(folder, file).Replace('\\', '/'));
            }
        }

        /// <summary>
        /// Entries under the prefix are written below the folder with the prefix cut off; entries
        /// with an empty name are directory entries and are skipped. Each target is resolved to a
        /// full path and must lie under the folder root, so a name such as ../x is refused.
        /// </summary>
        internal static void ExtractFolder(ZipArchive zip, string prefix, string folder, IProgress<IProgressInfo> progress = null)
        {
            // The trailing separator keeps a sibling such as folder2 from passing the StartsWith
            // test for folder.
            var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            var entries = zip.Entries.Where(e => e.FullName.StartsWith(prefix) && e.Name != string.Empty).ToList();
            for (var i = 0; i < entries.Count; i++)
            {
                var target = Path.GetFullPath(Path.Combine(folder, entries[i].FullName.Substring(prefix.Length)));
                if (!target.StartsWith(root))
                {
                    throw new InvalidDataException($"The archive entry {entries[i].FullName} leaves its folder.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entries[i].ExtractToFile(target, true);
                // Progress is the share done in whole percent: with 4 entries it reports 25, 50,
                // 75, 100.
                progress?.Report(new ProgressInfo { Progress = (i + 1) * 100 / entries.Count, Text = "Importing " + entries[i].Name });
            }
        }

        /// <summary>
        /// The id may name a collection, a layer or a package; whichever matches decides the
        /// contents, and the manifest's object type prefers collection over layer over package.
        /// </summary>
        public Task ExportAMData(Guid objectId, bool includeMedia, IProgress<ProgressInfo> progress, CancellationToken cancellationToken, string filenameIdentifier)
        {
            return Task.Run(() =>
            {
                var allCollections = GetAllCollections();
                var collections = allCollections.Where(c => c.Id == objectId).ToList();
                // The list grows while it is walked, so children, grandchildren and deeper
                // collections are all added as the index reaches them.
                for (var i = 0; i < collections.Count; i++)
                {
                    collections.AddRange(allCollections.Where(c => c.ParentId == collections[i].Id));
                }

                // A layer goes in if it is the object or is used by a gathered collection; a
                // package goes in if it is the object or is used by a gathered layer or
                // collection.
                var layers = GetAllLayers().Where(l => l.Id == objectId || collections.Any(c => c.CollectionLayers.Any(cl => cl.LayerId == l.Id))).ToList();
                var packages = GetAllPackages().Where(p => p.Id == objectId
                                                           || layers.Any(l => l.LayerPackages.Any(lp => lp.PackageId == p.Id))
                                                           || collections.Any(c => c.CollectionPackages.Any(cp => cp.PackageId == p.Id))).ToList();
                if (!collections.Any() && !layers.Any() && !packages.Any())
                {
                    throw new ArgumentException($"No package, layer or collection with id {objectId} exists.");
                }

                // Each package's category brings its whole parent chain, so the tree can be
                // rebuilt on import; categories shared by several packages are kept once.
                var categories = packages.Where(p => p.PackageCategory != null)
                                         .SelectMany(p => GetPackageCategoriesWithParents(p.PackageCategory.Id) ?? new List<AmPackageCategory>())
                                         .GroupBy(c => c.Id).Select(g => g.First()).ToList();
                var manifest = new ImportManifest
                {
                    ObjectId = objectId,
                    ObjectType = collections.Any() ? "Collection" : layers.Any() ? "Layer" : "Package",
                    Packages = packages.Select(p => new PackageInfo
                    {
                        Package = new ImportObjectInfo { Id = p.Id, Name = p.Name },
                        PackageCategoryInfo = p.PackageCategory == null ? null : new ImportObjectInfo { Id = p.PackageCategory.Id, Name = p.PackageCategory.Name }
                    }).ToList(),
                    Layers = layers.Select(l => new ImportObjectInfo { Id = l.Id, Name = l.Name }).ToList(),
                    Collections = collections.Select(c => new ImportObjectInfo { Id = c.Id, Name = c.Name }).ToList()
                };

                // The temp file is deleted because opening in Create mode needs a path with no
                // file.
                var archive = AmTemp.NewTempFile(filenameIdentifier);
                File.Delete(archive);
                using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                {
                    Write(zip, ManifestEntry, manifest);
                    Write(zip, PackageCategories + ".xml", categories);
                    Write(zip, Packages + ".xml", packages);
                    Write(zip, Layers + ".xml", layers);
                    Write(zip, Collections + ".xml", collections);
                    for (var i = 0; i < packages.Count; i++)
                    {
                        // Cancellation is checked between packages, not while one package folder
                        // is added.
                        cancellationToken.ThrowIfCancellationRequested();
                        AddFolder(zip, PackageFolder(packages[i].Id), $"packages/{packages[i].Id}/");
                        progress?.Report(new ProgressInfo { Progress = (i + 1) * 100 / packages.Count, Text = "Exporting " + packages[i].Name });
                    }

                    if (includeMedia)
                    {
                        // A media id used by several packages or revisions is stored once; its
                        // folder is the one holding its media XML.
                        foreach (var media in packages.SelectMany(p => p.GetMediaRevisions()).Select(r => r.MediaId).Distinct())
                        {
                            AddFolder(zip, Path.GetDirectoryName(GetImportedMediaXmlPath(media)), $"media/{media}/");
                        }
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Only the manifest entry is read; AlreadyExists lets a caller see what an import would
        /// overwrite. Collections are read as NamedRecord, taking only ids without loading links.
        /// </summary>
        public ImportManifest ReadImportManifest(string filePath)
        {
            using var zip = ZipFile.OpenRead(filePath);
            var manifest = Read<ImportManifest>(zip, ManifestEntry);
            var packages = GetAllPackages();
            var categories = GetAllPackageCategories().ToList();
            foreach (var packageInfo in manifest.Packages)
            {
                packageInfo.Package.AlreadyExists = packages.Any(p => p.Id == packageInfo.Package.Id);
                if (packageInfo.PackageCategoryInfo != null)
                {
                    packageInfo.PackageCategoryInfo.AlreadyExists = categories.Any(c => c.Id == packageInfo.PackageCategoryInfo.Id);
                }
            }

            var layers = GetAllLayers();
            manifest.Layers.ForEach(l => l.AlreadyExists = layers.Any(existing => existing.Id == l.Id));
            var collections = LoadAll<NamedRecord>(Collections);
            manifest.Collections.ForEach(c => c.AlreadyExists = collections.Any(existing => existing.Id == c.Id));
            return manifest;
        }

        /// <summary>
        /// Imports the objects of the archive, keeping their ids and versions, with the packages' files and the media.
        /// </summary>
        private void ImportArchive(string filePath, List<string> excludedObjectIds, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
        {
            using var zip = ZipFile.OpenRead(filePath);
            // Excluded ids are compared as Guid.ToString() text, the 36-character form with
            // hyphens.
            bool Included(Guid id) => excludedObjectIds == null || !excludedObjectIds.Contains(id.ToString());

            // Objects are upserted in the order categories, packages, layers, collections, each
            // keeping the archive's id, so an existing object with that id is replaced.
            foreach (var category in Read<List<AmPackageCategory>>(zip, PackageCategories + ".xml").Where(c => Included(c.Id)))
            {
                Upsert(PackageCategories, Own(category));
            }

            var packages = Read<List<AmPackage>>(zip, Packages + ".xml").Where(p => Included(p.Id)).ToList();
            for (var i = 0; i < packages.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Upsert(Packages, Own(packages[i]));
                // Files land in the package folder over any files of the same name; files already
                // there but absent from the archive stay.
                ExtractFolder(zip, $"packages/{packages[i].Id}/", PackageFolder(packages[i].Id));
                progress?.Report(new ProgressInfo { Progress = (i + 1) * 100 / packages.Count, Text = "Importing " + packages[i].Name });
            }

            foreach (var layer in Read<List<AmLayer>>(zip, Layers + ".xml").Where(l => Included(l.Id)))
            {
                Upsert(Layers, Own(layer));
            }

            foreach (var collection in Read<List<AmCollection>>(zip, Collections + ".xml").Where(c => Included(c.Id)))
            {
                Upsert(Collections, Own(collection));
            }

            // All media entries are extracted to the shared media folder, whatever ids are
            // excluded.
            ExtractFolder(zip, "media/", GetMediaFolder());
        }

        /// <summary>
        /// Imports everything in the archive, with no exclusions.
        /// </summary>
        public Task ImportRemoteExport(string filePath, IProgress<IProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => ImportArchive(filePath, null, progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Same import as ImportCollection, limited by the configuration's excluded ids.
        /// </summary>
        public Task ImportPackage(ImportActionCommonData configuration, ImportManifest manifest, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => ImportArchive(configuration.FilePath, configuration.ExcludedObjectIds, progress, cancellationToken), cancellationToken);
        }

        public Task ImportCollection(ImportActionCommonData configuration, ImportManifest manifest, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => ImportArchive(configuration.FilePath, configuration.ExcludedObjectIds, progress, cancellationToken), cancellationToken);
        }
    }
}
