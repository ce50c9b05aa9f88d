/*
 * Declares the object part of the environment repository: reading, adding, versioning and deleting
 * packages, package categories, layers and collections, plus plugins, action item templates, event
 * maps, filters, imported files and folders, and export and import. Export and import run as tasks
 * that report progress and take a cancellation token. ImportPackage and ImportCollection take an
 * ImportManifest, the type that ReadImportManifest returns for a file path, so a manifest is read
 * before either import runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutomationMachine.Data.Domain.Actions.Import;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Threading;
using AutomationMachine.Data.Types;
using AutomationMachine.Data.Types.Import;

namespace AutomationMachine.Data.Domain.Persistence
{
    public partial interface IAMRepository
    {
        AmPackage GetPackage(Guid packageId);

        List<AmPackage> GetAllPackages();

        void InsertPackage(AmPackage package, bool keepVersion = false);

        void AddPackage(AmPackage package);

        void UpdatePackage(AmPackage package, bool newVersion);

        AmPackage DuplicatePackage(AmPackage package);

        void DeletePackage(Guid packageId);

        AmPackageCategory GetPackageCategory(Guid categoryId);

        IEnumerable<AmPackageCategory> GetAllPackageCategories();

        List<AmPackageCategory> GetPackageCategoriesWithParents(Guid categoryId);

        void AddPackageCategory(AmPackageCategory category);

        void DeletePackageCategory(Guid categoryId);

        AmLayer GetLayer(Guid layerId);

        List<AmLayer> GetAllLayers();

        void InsertLayer(AmLayer layer);

        void UpdateLayer(AmLayer layer, bool newVersion);

        AmCollection GetCollection(Guid collectionId);

        List<AmCollection> GetAllCollections();

        void InsertCollection(AmCollection collection);

        void UpdateCollection(AmCollection collection, bool newVersion = false);

        void DeleteCollection(Guid collectionId);

        void DeleteLayer(Guid layerId);

        AmPlugin GetPlugin(Guid pluginId);

        void SavePlugin(AmPlugin plugin);

        AmActionItemTemplate GetActionItemTemplate(Guid templateId);

        IEnumerable<AmActionItemTemplate> GetActionItemTemplates();

        List<AmEventMap> GetAllEventMaps();

        IEnumerable<Filter> GetFilters();

        /// <summary>
        /// The extension filter, package guid and id are the ExtensionFilter, PackageGuid and Id
        /// values that an ImportedFile carries. ImportFolder takes no filter, matching
        /// ImportedFolder, which adds no field.
        /// </summary>
        ImportedFileSystemObject ImportFile(string sourcePath, string extensionFilter, Guid packageGuid, Guid id);

        ImportedFileSystemObject ImportFolder(string sourcePath, Guid packageGuid, Guid id);

        void DeleteImportedFile(ImportedFile file);

        string GetImportedFileSystemObjectPath(ImportedFileSystemObject fileSystemObject);

        string GetImportedFileOrFolderPath(object variableValue);

        /// <summary>
        /// Export reports concrete ProgressInfo values, while ImportRemoteExport below reports
        /// through the IProgressInfo interface.
        /// </summary>
        Task ExportAMData(Guid objectId, bool includeMedia, IProgress<ProgressInfo> progress, CancellationToken cancellationToken, string filenameIdentifier);

        Task ImportRemoteExport(string filePath, IProgress<IProgressInfo> progress, CancellationToken cancellationToken);

        ImportManifest ReadImportManifest(string filePath);

        Task ImportPackage(ImportActionCommonData configuration, ImportManifest manifest, IProgress<ProgressInfo> progress, CancellationToken cancellationToken);

        Task ImportCollection(ImportActionCommonData configuration, ImportManifest manifest, IProgress<ProgressInfo> progress, CancellationToken cancellationToken);

        string GetMediaFolder();

        string GetImportedMediaXmlPath(Guid mediaId);
    }
}
