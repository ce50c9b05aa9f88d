/*
 * Records approval and rejection decisions for changed packages, layers and collections of an
 * environment, and spreads each decision through the environment's containment hierarchy.
 * SaveStatus copies the incoming changes and dispatches each one by type. The per-type method
 * loads the environment through the application's data manager container, picks matching rows from
 * the report's table elements, and writes a derived ItemChange for each row through the status
 * writer. Approval spreads upward to the layers and collections that contain the item, while
 * rejection spreads downward to what a layer or collection contains. Every derived change is
 * merged into the copied list that the caller receives. DeleteStatus does the reverse for items
 * set back to Unknown, deleting the statuses of the item and of everything that contains it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.Manager.Changes.Models;
using AM.Data.Manager.Changes.Status;
using AM.Web.Models.Data.EnvironmentCompare;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using Environment = AutomationMachine.Data.Environment;

namespace AM.Web.Services.Data.ChangeManagement
{
    /// <summary>
    /// Keeps no state besides the status writer, so every call reloads the environment from the
    /// container for the change's EnvironmentId.
    /// </summary>
    public class ItemStatusManager : IItemStatusManager
    {
        #region MemberVariables

        /// <summary>
        /// Every write and delete goes through this writer, both for the requested changes and for
        /// the related changes derived from them.
        /// </summary>
        private readonly IItemStatusWriter _itemStatusWriter;

        #endregion
        #region Constructors

        public ItemStatusManager(IItemStatusWriter itemStatusWriter)
            {
                _itemStatusWriter = itemStatusWriter;
            }

        #endregion
        #region Methods

        /// <summary>
        /// Returns the caller's changes plus every related change written along the way. A related
        /// change that matches an input by Id, Type and EnvironmentId replaces that input in the
        /// result.
        /// </summary>
        public async Task<IEnumerable<ItemChange>> SaveStatus(TenantEnvironmentsReport environmentDashboardModel,
            List<ItemChange> itemChanges)
        {
            // The loop reads the caller's list while the merges go into this copy, so adding
            // entries never modifies the list being enumerated.
            var resultChanges = new List<ItemChange>(itemChanges);
            await SaveStatuses(environmentDashboardModel, itemChanges, resultChanges);
            return resultChanges;
        }

        /// <summary>
        /// Handles changes one by one in input order. An exception thrown by one change stops the
        /// loop, and the changes handled before it stay written.
        /// </summary>
        private async Task SaveStatuses(TenantEnvironmentsReport environmentDashboardModel,
            List<ItemChange> changes, List<ItemChange> resultChanges)
        {
            foreach (var change in changes)
            {
                // Types other than Package, Layer and Collection fall through the switch and
                // nothing is written for them.
                switch (change.Type)
                {
                    case ItemType.Package:
                        await SavePackageStatus(change, environmentDashboardModel.TableModel.TableElements, resultChanges);
                        break;
                    case ItemType.Layer:
                        await SavePackageGroupStatus(change, 
                            environmentDashboardModel.TableModel.TableElements, changes, resultChanges);
                        break;
                    case ItemType.Collection:
                        await SaveCollectionStatus(change, 
                            environmentDashboardModel.TableModel.TableElements, changes, resultChanges);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the package's own status whatever its value. Only an approval goes on to mark the
        /// layers and collections above the package.
        /// </summary>
        private async Task SavePackageStatus(ItemChange change, List<TenantObjectModel> allChanges, 
            List<ItemChange> resultChanges)
        {
            await _itemStatusWriter.SaveStatus(change);
            if (change.Status == ItemStatus.Approved)
            {
                var container = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                    .GetById(change.EnvironmentId);

                var environment = container.Repository.GetEnvironment();
                // Keeps the report's Layer rows in this environment whose layer lists the package.
                // Report rows are compared by the string type name, not by the ItemType enum.
                var packageGroupChanges = allChanges.Where(i => 
                                                environment.Layers.Any(l => 
                                                    i.Id == l.Id 
                                                    && i.EnvironmentId == change.EnvironmentId
                                                    && i.Type == "Layer" 
                                                    && l.Packages.Any(p => p.Package.Id == change.Id)))
                                                .ToList();

                // Finds collections that hold the package directly or through one of their layers.
                var collections = environment.Collections
                                        .Where(c => c.Packages.Any(p => p.Package.Id == change.Id)
                                                    || c.Layers.Any(l => l.Layer.Packages.Any(p => p.Package.Id == change.Id)))
                                        .ToList();

                var collectionChanges = new List<TenantObjectModel>();
                foreach (var collection in collections)
                {
                    // Looks up the same collection again by Id; this is the starting point for the
                    // upward walk in IsParentCollection.
                    var bottommostCollection = environment.Collections.FirstOrDefault(c => c.Id == collection.Id);
                    
                    // Adds the report row for the collection itself and the rows for all its
                    // ancestors. For example, if C contains the package and its parent chain is
                    // C→B→A, the rows for C, B and A are added. Two collections that share
                    // ancestors add those rows more than once.
                    collectionChanges.AddRange(allChanges.Where(i => i.EnvironmentId == environment.Id 
                                                                     && i.Type == "Collection"
                                                                     && (i.Id == collection.Id
                                                                         || IsParentCollection(bottommostCollection, environment, i.Id))));
                }
                
                // Layers are written before collections. Each one is written as a new change
                // carrying this package's Approved status and environment.
                await SaveSiblingStatus(change, packageGroupChanges, ItemType.Layer, resultChanges);
                await SaveSiblingStatus(change, collectionChanges, ItemType.Collection, resultChanges);
            }
        }

        /// <summary>
        /// Only Approved and Rejected do anything here. A layer change with any other status is
        /// neither written nor propagated.
        /// </summary>
        private async Task SavePackageGroupStatus(ItemChange change,
            List<TenantObjectModel> allChanges, List<ItemChange> changes, List<ItemChange> resultChanges)
        {       
            var container = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(change.EnvironmentId);
            var environment = container.Repository.GetEnvironment();
                
            // Approval writes the layer first, then marks every collection that holds it, along
            // with their ancestors. This works the same way as the collection step in
            // SavePackageStatus.
            if (change.Status == ItemStatus.Approved)
            {
                await _itemStatusWriter.SaveStatus(change);
                
                var collections = environment.Collections
                                        .Where(c => c.Layers.Any(l => l.Layer.Id == change.Id))
                                        .ToList();
                
                var collectionChanges = new List<TenantObjectModel>();
                foreach (var collection in collections)
                {
                    var bottommostCollection = environment.Collections.FirstOrDefault(c => c.Id 
                                                                                           == collection.Id);
                    
                    collectionChanges.AddRange(allChanges.Where(i => i.EnvironmentId == environment.Id
                                                                && i.Type == "Collection" 
                                                                && (i.Id == collection.Id
                                                                    || IsParentCollection(bottommostCollection,
                                                                        environment, i.Id))));
                }

                await SaveSiblingStatus(change, collectionChanges, ItemType.Collection, resultChanges);

            }
            else if (change.Status == ItemStatus.Rejected)
            {
                // If the layer is not in the environment, nothing is written for the rejection,
                // not even the layer itself.
                var group = environment.Layers.FirstOrDefault(l => l.Id == change.Id);
                if (group != null)
                {
                    // These are report rows for the packages inside the rejected layer. Each one
                    // is rejected below through SaveSiblingStatus.
                    var packageChanges = allChanges
                        .Where(i => i.EnvironmentId == environment.Id && i.Type == "Package" 
                                                                && group.Packages.Any(lp => lp.Package.Id == i.Id))
                        .ToList();
                   
                    // Throws if a contained package is currently Approved in the report and the
                    // same batch does not also reject that package. Nothing has been written for
                    // this layer when it throws.
                    if (packageChanges.Any(pc => pc.Status == ItemStatus.Approved 
                                                 && !changes.Any(c => c.Id == pc.Id 
                                                                      && c.EnvironmentId == environment.Id 
                                                                      && c.Type == ItemType.Package 
                                                                      && c.Status == ItemStatus.Rejected)))
                    {
                        throw new Exception("Unable to approve the package group, " +
                                            "because it contains one or more rejected packages.");
                    }
                    
                    await _itemStatusWriter.SaveStatus(change);
                    await SaveSiblingStatus(change, packageChanges, ItemType.Package, resultChanges);
                }
            }
        }
        
        /// <summary>
        /// Approval spreads to the collection's ancestors. Rejection spreads to its descendants and
        /// to their layers and packages. Any other status writes nothing.
        /// </summary>
        private async Task SaveCollectionStatus(ItemChange change, List<TenantObjectModel> allChanges, 
            List<ItemChange> changes, List<ItemChange> resultChanges)
        {
            var container = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(change.EnvironmentId);

            var environment = container.Repository.GetEnvironment();
                
            if (change.Status == ItemStatus.Approved)
            {
                await _itemStatusWriter.SaveStatus(change);
                
                var bottommostCollection = environment.Collections.FirstOrDefault(c => c.Id == change.Id);
                // Finds ancestor rows only; the collection itself was written just above. The
                // query is lazy and runs when SaveSiblingStatus enumerates it.
                var collectionChanges = allChanges
                    .Where(i => i.EnvironmentId == environment.Id && i.Type == "Collection" 
                                                                  && IsParentCollection(bottommostCollection, environment, i.Id));

                await SaveSiblingStatus(change, collectionChanges, ItemType.Collection, resultChanges);
            }
            else if (change.Status == ItemStatus.Rejected)
            {
                // If the collection is not in the environment, the rejection is dropped without
                // writing anything.
                var topmostCollection = environment.Collections.FirstOrDefault(c => c.Id == change.Id);
                if (topmostCollection != null)
                {
                    // These are report rows for the collection and all its nested collections.
                    // Because the collection itself is included, it is written again below as a
                    // derived change carrying the report row's version.
                    var collectionChanges = allChanges
                        .Where(i => i.EnvironmentId == environment.Id && i.Type == "Collection" 
                                                                      && (i.Id == topmostCollection.Id 
                                                                          || IsNestedCollection(topmostCollection, environment, i.Id)))
                        .ToList();

                    // These are the same collections as model objects. Their layers and packages
                    // are collected next.
                    var collections = environment.Collections
                        .Where(i => i.Id == topmostCollection.Id 
                                    || IsNestedCollection(topmostCollection, environment, i.Id))
                        .ToList();
                    
                    
                    var packageGroupChanges = new List<TenantObjectModel>();
                    var packageChanges = new List<TenantObjectModel>();
                    foreach (var collection in collections)
                    {
                        if (collection != null)
                        {
                            // Adds report rows for the layers in this collection. A layer that
                            // sits in several collections appears once for each.
                            packageGroupChanges.AddRange(allChanges.Where(i => 
                                    i.EnvironmentId == environment.Id
                                    && i.Type == "Layer"
                                    && collection.Layers.Any(cl => cl.Layer.Id == i.Id)).ToList());
                            
                            // Packages reached through a layer come from the layer's own package
                            // list, so they are gathered per layer.
                            foreach (var layer in collection.Layers)
                            {
                                if (layer != null)
                                {
                                    packageChanges.AddRange(allChanges.Where(c => 
                                            c.EnvironmentId == environment.Id 
                                            && c.Type == "Package"
                                            && layer.Layer.Packages.Any(lp => lp.Package.Id == c.Id))
                                        .ToList());
                                }
                            }

                            // Also adds the packages that the collection holds directly, outside
                            // any layer.
                            packageChanges.AddRange(allChanges.Where(i => 
                                    i.EnvironmentId == environment.Id
                                    && i.Type == "Package"
                                    && collection.Packages.Any(cp => cp.Package.Id == i.Id))
                                .ToList());
                        }
                    }
                    
                    // Throws if any nested collection, contained package or contained layer is
                    // Approved in the report and is not rejected in the same batch. The check runs
                    // before any write for this collection.
                    if (collectionChanges.Any(cc => cc.Status == ItemStatus.Approved && 
                                                    !changes.Any(c => c.Id == cc.Id 
                                                                      && c.EnvironmentId == environment.Id 
                                                                      && c.Type == ItemType.Collection 
                                                                      && c.Status == ItemStatus.Rejected))
                        || packageChanges.Any(pc => pc.Status == ItemStatus.Approved && 
                                                        !changes.Any(c => c.Id == pc.Id 
                                                                          && c.EnvironmentId == environment.Id 
                                                                          && c.Type == ItemType.Package 
                                                                          && c.Status == ItemStatus.Rejected))
                        || packageGroupChanges.Any(lc => lc.Status == ItemStatus.Approved && 
                                                        !changes.Any(c => c.Id == lc.Id 
                                                                          && c.EnvironmentId == environment.Id 
                                                                          && c.Type == ItemType.Layer 
                                                                          && c.Status == ItemStatus.Rejected)))
                    {
                        throw new Exception("Unable to approve the collection, because it contains " +
                                            "one or more rejected nested collections, package groups or packages.");
                    }
                    
                    // The order is the collection first, then nested collections, packages and
                    // layers. Each derived write replaces any matching entry already in
                    // resultChanges.
                    await _itemStatusWriter.SaveStatus(change);
                    await SaveSiblingStatus(change, collectionChanges, ItemType.Collection, resultChanges);
                    await SaveSiblingStatus(change, packageChanges, ItemType.Package, resultChanges);
                    await SaveSiblingStatus(change, packageGroupChanges, ItemType.Layer, resultChanges);
                
                }
            }
        }
        
        /// <summary>
        /// Searches downward, depth-first. It returns true when collectionId is a direct child of
        /// topmostCollection or a child of any of its descendants. For example, with A→B→C, asking
        /// about C under A fails the direct check, recurses into B, and matches there.
        /// </summary>
        private static bool IsNestedCollection(Collection topmostCollection, Environment environment, Guid collectionId)
        {
            if (environment.Collections.Any(c => c.Id == collectionId 
                                                 && c.Parent != null 
                                                 && c.Parent.Id == topmostCollection.Id)) return true;
            
            var collections = environment.Collections
                .Where(c => c.Parent != null && c.Parent.Id == topmostCollection.Id);

            // The recursion ends at collections that have no children, where Any over an empty
            // sequence returns false.
            return collections.Any(collection => IsNestedCollection(collection, environment, collectionId));
        }
        
        /// <summary>
        /// Searches upward through the Parent chain. It returns true when collectionId is the
        /// parent of bottommostCollection or any ancestor further up. For example, with C→B→A,
        /// asking about A from C fails the direct check on B, moves to B, and matches there.
        /// </summary>
        private static bool IsParentCollection(Collection bottommostCollection, Environment environment, Guid collectionId)
        {
            if (environment.Collections.Any(c => c.Id == collectionId 
                                                 && bottommostCollection.Parent != null 
                                                 && c.Id == bottommostCollection.Parent.Id)) return true;
            
            var collection = environment.Collections
                .FirstOrDefault(c => bottommostCollection.Parent != null 
                                     && c.Id == bottommostCollection.Parent.Id);

            // Stops and returns false when there is no parent or the parent Id is not among the
            // environment's collections.
            return collection != null && IsParentCollection(collection, environment, collectionId);
        }
        
        /// <summary>
        /// Writes one change for each sibling row. The change takes the row's Id and Version but
        /// the triggering change's Status and EnvironmentId, so the decision is applied to every
        /// related item.
        /// </summary>
        private async Task SaveSiblingStatus(ItemChange change, IEnumerable<TenantObjectModel> siblings, 
            ItemType siblingType, List<ItemChange> resultChanges)
        {
            foreach (var sibling in siblings)
            {
                var relatedChange = new ItemChange
                {
                    Id = sibling.Id, Type = siblingType, Version = sibling.Version, 
                    Status = change.Status, EnvironmentId = change.EnvironmentId
                };
                await _itemStatusWriter.SaveStatus(relatedChange);
                // Merges the change into the result only after its write has finished.
                UpdateResultChanges(relatedChange, resultChanges);
            }
        }
        
        /// <summary>
        /// Matches on Id, Type and EnvironmentId together. A layer and a package that share an Id
        /// therefore stay separate entries.
        /// </summary>
        private void UpdateResultChanges(ItemChange relatedChange, List<ItemChange> resultChanges)
        {
            var resultChangeIndex = resultChanges.FindIndex(c => c.Id == relatedChange.Id 
                                                       && c.Type == relatedChange.Type 
                                                       && c.EnvironmentId == relatedChange.EnvironmentId);
            
            // No existing entry means this is a newly affected item, so it is appended. Otherwise
            // the existing entry is overwritten with the derived change.
            if (resultChangeIndex == -1)
            {
                resultChanges.Add(relatedChange);
                return;
            }
             
            resultChanges[resultChangeIndex] = relatedChange;
        }
        
        #endregion
        #region Revert approval

        /// <summary>
        /// Acts only when the change's status is Unknown; any other status is ignored. The deletes
        /// run synchronously, without awaiting the writer.
        /// </summary>
        public void DeleteStatus(ItemChange itemChange)
        {
            if (itemChange.Status == ItemStatus.Unknown)
            {
                switch (itemChange.Type)
                {
                    case ItemType.Package:
                        DeletePackageParentsStatuses(itemChange.Id, itemChange.EnvironmentId);
                        break;
                    case ItemType.Layer:
                        DeleteLayerParentsStatuses(itemChange.Id, itemChange.EnvironmentId);
                        break;
                    case ItemType.Collection:
                        DeleteCollectionParentsStatuses(itemChange.Id, itemChange.EnvironmentId);
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes the statuses of the package and of every layer that contains it. It also deletes
        /// the statuses of every collection that holds one of those layers or the package itself,
        /// together with all of their ancestors.
        /// </summary>
        private void DeletePackageParentsStatuses(Guid packageId, Guid environmentId)
        {
            var container = ApplicationContext.Current.GetContext<IDataManagerContainer>();
            var environment = container.GetById(environmentId).Repository.GetEnvironment();

            // The list is empty when the package is not in the environment, and its status is then
            // not deleted.
            var packages = environment.Packages.Where(p => p.Id == packageId).ToList();
            var layers = environment.Layers.Where(l => l.Packages.Any(p => p.Package.Id == packageId)).ToList();
            var bottommostCollections = new List<Collection>();
            foreach (var layer in layers)
            {
                // Each call starts with a fresh accumulator and returns the starting collections
                // plus all their ancestors. The results of all layers are concatenated, so a
                // collection reached twice is listed twice.
                bottommostCollections.AddRange(DeleteCollectionParentsStatuses(environment.Collections
                        .Where(c => c.Layers.Any(p => p.Layer.Id == layer.Id)).ToList(), environment, new List<Collection>()));
            }

            bottommostCollections.AddRange(DeleteCollectionParentsStatuses(environment.Collections
                .Where(c => c.Packages.Any(p => p.Package.Id == packageId)).ToList(), environment, new List<Collection>()));
            
            // The three deletes run per type: packages, then layers, then collections.
            _itemStatusWriter.DeleteStatus(packages.Select(p => p.Id).ToList(), ItemType.Package, environmentId);
            _itemStatusWriter.DeleteStatus(layers.Select(l => l.Id).ToList(), ItemType.Layer, environmentId);
            _itemStatusWriter.DeleteStatus(bottommostCollections.Select(c => c.Id).ToList(), ItemType.Collection, 
                environmentId);
        }

        /// <summary>
        /// Deletes the status of the layer, of every collection holding it, and of all their
        /// ancestors.
        /// </summary>
        private void DeleteLayerParentsStatuses(Guid layerId, Guid environmentId)
        {
            var container = ApplicationContext.Current.GetContext<IDataManagerContainer>();
            var environment = container.GetById(environmentId).Repository.GetEnvironment();

            var layers = environment.Layers.Where(l => l.Id == layerId).ToList();
            var bottommostCollections = new List<Collection>();
            bottommostCollections.AddRange(DeleteCollectionParentsStatuses(environment.Collections
                .Where(c => c.Layers.Any(p => p.Layer.Id == layerId)).ToList(), environment, new List<Collection>()));

            _itemStatusWriter.DeleteStatus(layers.Select(l => l.Id).ToList(), ItemType.Layer, environmentId);
            _itemStatusWriter.DeleteStatus(bottommostCollections.Select(c => c.Id).ToList(), ItemType.Collection, environmentId);
        }
        
        /// <summary>
        /// Deletes the status of the collection and of every ancestor above it. An Id that is not
        /// in the environment leads to a delete call with an empty list.
        /// </summary>
        private void DeleteCollectionParentsStatuses(Guid collectionId, Guid environmentId)
        {
            var container = ApplicationContext.Current.GetContext<IDataManagerContainer>();
            var environment = container.GetById(environmentId).Repository.GetEnvironment();

            var bottommostCollections = new List<Collection>();
            bottommostCollections.AddRange(DeleteCollectionParentsStatuses(environment.Collections
                .Where(c => c.Id == collectionId).ToList(), environment, new List<Collection>()));
            
            _itemStatusWriter.DeleteStatus(bottommostCollections.Select(c => c.Id).ToList(), ItemType.Collection, environmentId);
        }

        /// <summary>
        /// Adds the current level to the accumulator, then recurses on the parents of that level.
        /// For example, starting from [C] with C→B→A, it adds C, then B, then A, and returns [C, B,
        /// A].
        /// </summary>
        private static List<Collection> DeleteCollectionParentsStatuses(List<Collection> collections, Environment environment, 
            List<Collection> resultCollections)
        {
            resultCollections.AddRange(collections);
            var parentCollections = new List<Collection>();
            foreach (var collection in collections)
            {
                parentCollections.AddRange(environment.Collections.Where(c => collection.Parent != null && c.Id == collection.Parent.Id));
            }

            // Recursion stops once no collection at the current level has a parent in the
            // environment.
            if (parentCollections.Count != 0)
            {
                return DeleteCollectionParentsStatuses(parentCollections, environment, resultCollections);
            }
            
            return resultCollections;
        }
        #endregion
    }
}
