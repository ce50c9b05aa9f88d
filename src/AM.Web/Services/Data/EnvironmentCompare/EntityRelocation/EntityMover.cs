/*
 * Copies packages, layers and collections, with their files on disk, from one environment's
 * repository into another's. A layer has its packages moved before it is inserted. A collection
 * has its layers and packages moved before it is inserted, and all of these go through
 * MovePackage. MoveCollection first gathers the requested collection and its descendants into
 * shared fields, then moves them in that order, parents before children. Package categories are
 * added to the target only where it lacks them, together with their parent chain.
 */
using AM.Web.Models.Data.EnvironmentCompare;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Data.WellKnown;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    public class EntityMover
    {
        private readonly IAMRepository _sourceEnvironmentRepository;
        private readonly IAMRepository _targetEnvironmentRepository;

        private readonly Guid _sourceEnvironmentId;
        private readonly Guid _targetEnvironmentId;

        /// <summary>
        /// Both lists are reset by every MoveCollection call and read by GetCollectionChildren, so
        /// they only hold meaningful data during that call.
        /// </summary>
        private List<AmCollection> _allCollections;
        private List<AmCollection> _relatedCollections;

        public EntityMover(EntityMoveRequest entityMoveRequest)
        {
            // Both repositories are resolved by environment id from the data manager container.
            // The ids are also kept because file paths are built from them.
            _sourceEnvironmentRepository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(entityMoveRequest.SourceEnvironmentKey.Id).Repository;
            _targetEnvironmentRepository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(entityMoveRequest.TargetEnvironmentKey.Id).Repository;

            _sourceEnvironmentId = entityMoveRequest.SourceEnvironmentKey.Id;
            _targetEnvironmentId = entityMoveRequest.TargetEnvironmentKey.Id;
        }

        public void MovePackage(Guid id)
        {
            AmPackage package = _sourceEnvironmentRepository.GetPackage(id);

            // The package is inserted into the target before its files are copied and before its
            // category chain is ensured there.
            _targetEnvironmentRepository.InsertPackage(package, false);

            CopyFiles(id);

            if (package.PackageCategory != null)
            {
                InsertPackageCategory(package.PackageCategory.Id);
            }
        }

        public void MoveLayer(Guid id)
        {
            AmLayer layer = _sourceEnvironmentRepository.GetLayer(id);
            // Each linked package is moved, with its files and category, before the layer is
            // inserted. A package reached through several layers or collections is moved again
            // each time.
            List<AmPackage> layerPackages = layer.LayerPackages.Select(lp => lp.Package).ToList();

            // We manually move layer packages because we can't rely on the InsertLayer method
            if (layerPackages.Any())
            {
                foreach (AmPackage p in layerPackages)
                {
                    MovePackage(p.Id);
                }
            }

            _targetEnvironmentRepository.InsertLayer(layer);
        }

        public void MoveCollection(Guid id)
        {
            // All source collections are reloaded on each call. The related list starts with the
            // requested collection, so it is moved first.
            _allCollections = _sourceEnvironmentRepository.GetAllCollections();
            _relatedCollections = new List<AmCollection>();

            AmCollection collection = _sourceEnvironmentRepository.GetCollection(id);
            _relatedCollections.Add(collection);

            // Appends descendants depth-first. For example, root R with child A (which has child
            // A1) and child B gives the order R, A, A1, B.
            GetCollectionChildren(collection);

            foreach (AmCollection collectionToMove in _relatedCollections)
            {
                List<AmLayer> collectionLayers = collectionToMove.CollectionLayers.Select(cl => cl.Layer).ToList();

                // We manually move collection layers because packages in the layer
                // might need to be moved
                if (collectionLayers.Any())
                {
                    foreach (AmLayer l in collectionLayers)
                    {
                        MoveLayer(l.Id);
                    }
                }

                List<AmPackage> collectionPackages = collectionToMove.CollectionPackages.Select(cp => cp.Package).ToList();

                // We manually move collection packages because we can't rely on
                // the InsertCollection method
                if (collectionPackages.Any())
                {
                    foreach (AmPackage p in collectionPackages)
                    {
                        MovePackage(p.Id);
                    }
                }

                // The collection's imported files are copied before the collection itself is
                // inserted into the target.
                CopyCollectionFiles(collectionToMove);
                _targetEnvironmentRepository.InsertCollection(collectionToMove);
            }
        }

        private void InsertPackageCategory(Guid packageCategoryId)
        {
            // Fetches the category together with its parents from the source. A null result moves
            // no categories.
            List<AmPackageCategory> packageCategories = _sourceEnvironmentRepository.GetPackageCategoriesWithParents(packageCategoryId);

            if (packageCategories == null)
            {
                return;
            }

            foreach (AmPackageCategory pc in packageCategories)
            {
                AmPackageCategory existingCategory = _targetEnvironmentRepository.GetPackageCategory(pc.Id);

                if (existingCategory is null)
                {
                    var newCategory = AmPackageCategory.NewPackageCategory(_targetEnvironmentId);
                    // The source id is kept so that later moves find the same category in the
                    // target by id.
                    newCategory.Id = pc.Id;
                    newCategory.Name = pc.Name;
                    // The parent is looked up in the target, so it is linked only if it already
                    // existed there or was added earlier in this loop.
                    newCategory.Parent = pc.Parent is null ? null : _targetEnvironmentRepository.GetPackageCategory(pc.Parent.Id);
                    _targetEnvironmentRepository.AddPackageCategory(newCategory);
                }
            }
        }

        private AmCollection GetCollectionChildren(AmCollection rootCollection)
        {
            // Children are the collections whose Parent id equals the root's id. Each child is
            // added before its own children are visited.
            foreach (AmCollection childCollection in _allCollections.Where(c => c.Parent != null && c.Parent.Id == rootCollection.Id))
            {
                _relatedCollections.Add(childCollection);
                GetCollectionChildren(childCollection);
            }
            return rootCollection;
        }

        private void CopyFiles(Guid packageId)
        {
            // In each environment, paths follow the pattern central path, environment id, config,
            // packages, package id, Files.
            string sourceFilesFolderName = System.IO.Path.Combine(_sourceEnvironmentRepository.GetCentralPath(), _sourceEnvironmentId.ToString(), "config", "packages", packageId.ToString(), "Files");
            string targetFilesFolderName = System.IO.Path.Combine(_targetEnvironmentRepository.GetCentralPath(), _targetEnvironmentId.ToString(), "config", "packages", packageId.ToString(), "Files");

            // A missing source folder means nothing is copied, and no target folder is created.
            if (!DirectoryUtilities.DoesDirectoryExist(sourceFilesFolderName))
            {
                return;
            }

            DirectoryUtilities.EnsureDirectoryCreated(targetFilesFolderName);

            string[] files = DirectoryUtilities.GetDirectoryFiles(sourceFilesFolderName);

            foreach (string file in files)
            {
                FileUtilities.CopyFile(file, targetFilesFolderName);
            }
        }

        private void CopyCollectionFiles(AmCollection collection)
        {
            // All collections share one flat config/files folder in the target. Files are named
            // only by their file name, so files with the same name overwrite each other.
            string targetFilesFolderName = System.IO.Path.Combine(_targetEnvironmentRepository.GetCentralPath(), _targetEnvironmentId.ToString(), "config", "files");

            List<Guid> pluginIds = WellKnown.Plugins.Select(p => p.Id).ToList();

            // Keeps only overridden variables of imported file or folder type that originate from
            // a well-known plugin. Their values are resolved to source paths, and empty paths are
            // dropped.
            List<string> sourceFiles = collection.OverriddenVariables
                .Where(v => v.Type == typeof(AutomationMachine.Data.Types.ImportedFile) || v.Type == typeof(AutomationMachine.Data.Types.ImportedFolder))
                .Where(v => pluginIds.Contains(v.OriginId))
                .Select(v => _sourceEnvironmentRepository.GetImportedFileOrFolderPath(v.Value))
                .Where(f => !string.IsNullOrEmpty(f))
                .ToList();

            foreach (string file in sourceFiles)
            {
                if (!System.IO.Directory.Exists(targetFilesFolderName))
                {
                    System.IO.Directory.CreateDirectory(targetFilesFolderName);
                }

                // With overwrite set, an existing file of the same name in the target folder is
                // replaced.
                System.IO.File.Copy(file, System.IO.Path.Combine(targetFilesFolderName, System.IO.Path.GetFileName(file)), overwrite: true);
            }
        }
    }
}
