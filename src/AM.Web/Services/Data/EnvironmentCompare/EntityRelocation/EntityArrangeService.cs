/*
 * Shrinks a request of collections, layers and packages so that no entity is listed when a larger
 * entity requested from the same source environment already contains it. Each requested collection
 * is looked up in its environment's data. That lookup drops the layers it holds, the packages it
 * holds directly or through its layers, and the collection itself when an ancestor collection is
 * also requested. A second pass drops packages held by requested layers. Removals go to a copy, so
 * every lookup still sees the full request.
 */
using System.Collections.Generic;
using System.Linq;

using AM.Web.Models.Data.EnvironmentCompare;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using Collection = AutomationMachine.Data.Collection;
using Environment = AutomationMachine.Data.Environment;
using Layer = AutomationMachine.Data.Layer;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    public class EntityArrangeService : IEntityArrangeService
    {
        /// <summary>
        /// Arrange the entities based on the specified collections and remove redundants from the entitiesArrangeRequest
        /// </summary>
        /// <param name="entitiesArrangeRequest">List of entities</param>
        /// <returns>A list of compacted entities</returns>
        public List<EntityArrangeModel> ArrangeEntities(List<EntityArrangeModel> entitiesArrangeRequest)
        {
            IDataManagerContainer container =
                ApplicationContext.Current.GetContext<IDataManagerContainer>();

            // Grouping lets each pass reach only one object type; a type absent from the request
            // has no group, hence the null checks below.
            List<IGrouping<ObjectType, EntityArrangeModel>> entityGroups =
                entitiesArrangeRequest.GroupBy(o => o.ObjectType)
                                      .ToList();

            // Entries are removed from this copy while the original stays whole, so groups and
            // lookups still see entries already removed, and removing one twice has no effect.
            var modifiedEntitiesArrangeRequest =
                new List<EntityArrangeModel>(entitiesArrangeRequest);

            IGrouping<ObjectType, EntityArrangeModel>
                collections = entityGroups.FirstOrDefault(e => e.Key == ObjectType.Collection);

            if (collections != null)
            {
                foreach (EntityArrangeModel collection in collections)
                {
                    // The environment is loaded per collection, from that collection's own source
                    // environment.
                    Environment environment =
                        container.GetById(collection.SourceEnvironmentId)
                                 .Repository.GetEnvironment();

                    // Null when the collection is not found there; then nothing is removed on its
                    // behalf and the collection is kept.
                    Collection collectionData =
                        environment.Collections.FirstOrDefault(c => c.Id == collection.EntityId);

                    IGrouping<ObjectType, EntityArrangeModel> layers =
                        entityGroups.FirstOrDefault(e => e.Key == ObjectType.Layer);

                    if (layers != null)
                    {
                        foreach (EntityArrangeModel layer in layers)
                        {
                            // Only layers from the same source environment count. Example:
                            // collection C in environment E holding layer L; a request of C and L
                            // from E keeps C and drops L.
                            if (collectionData != null && layer.SourceEnvironmentId == collection.SourceEnvironmentId &&
                                collectionData.Layers.Exists(
                                    l => l.Layer.Id == layer.EntityId))
                            {
                                EntityArrangeModel layerModel =
                                    entitiesArrangeRequest.FirstOrDefault(
                                        e =>
                                            e.EntityId == layer.EntityId &&
                                            e.SourceEnvironmentId == layer.SourceEnvironmentId);

                                modifiedEntitiesArrangeRequest.Remove(layerModel);
                            }
                        }
                    }

                    IGrouping<ObjectType, EntityArrangeModel> packages =
                        entityGroups.FirstOrDefault(e => e.Key == ObjectType.Package);

                    if (packages != null)
                    {
                        foreach (EntityArrangeModel package in packages)
                        {
                            if (collectionData != null && package.SourceEnvironmentId == collection.SourceEnvironmentId)
                            {
                                // A package counts as covered when the collection holds it
                                // directly or any layer of the collection holds it, whether or not
                                // that layer is itself requested.
                                if (collectionData.Packages.Exists(p => p.Package.Id == package.EntityId) ||
                                    collectionData.Layers.Exists(
                                        l => l.Layer.Packages.Exists(p => p.Package.Id == package.EntityId)))
                                {
                                    EntityArrangeModel packageModel =
                                        entitiesArrangeRequest.FirstOrDefault(
                                            e =>
                                                e.EntityId == package.EntityId &&
                                                e.SourceEnvironmentId == package.SourceEnvironmentId);

                                    modifiedEntitiesArrangeRequest.Remove(packageModel);
                                }
                            }
                        }
                    }

                    // Drops the collection when one of its ancestors is also requested, since the
                    // ancestor already covers it.
                    if (RemoveCollection(collectionData, environment, entitiesArrangeRequest))
                    {
                        EntityArrangeModel collectionModel =
                            entitiesArrangeRequest.FirstOrDefault(
                                e =>
                                    e.EntityId == collection.EntityId &&
                                    e.SourceEnvironmentId == collection.SourceEnvironmentId);

                        modifiedEntitiesArrangeRequest.Remove(collectionModel);
                    }

                }
            }

            // Runs over all requested layers, including those the first pass removed, and takes
            // out the packages each layer holds.
            IGrouping<ObjectType, EntityArrangeModel>
                tempLayers = entityGroups.FirstOrDefault(e => e.Key == ObjectType.Layer);

            if (tempLayers != null)
            {
                foreach (EntityArrangeModel layer in tempLayers)
                {
                    Environment environment =
                        container.GetById(layer.SourceEnvironmentId)
                                 .Repository.GetEnvironment();
                    Layer layerData =
                        environment.Layers.FirstOrDefault(c => c.Id == layer.EntityId);

                    IGrouping<ObjectType, EntityArrangeModel> packages =
                        entityGroups.FirstOrDefault(e => e.Key == ObjectType.Package);

                    if (packages != null)
                    {
                        foreach (EntityArrangeModel package in packages)
                        {
                            // Example: a request of layer L with packages P1 and P2 from
                            // environment E, where L holds only P1, keeps L and P2.
                            if (layerData != null && package.SourceEnvironmentId == layer.SourceEnvironmentId &&
                                layerData.Packages.Exists(p => p.Package.Id == package.EntityId))
                            {
                                EntityArrangeModel packageModel =
                                    entitiesArrangeRequest.FirstOrDefault(
                                        e =>
                                            e.EntityId == package.EntityId &&
                                            e.SourceEnvironmentId == package.SourceEnvironmentId);

                                modifiedEntitiesArrangeRequest.Remove(packageModel);
                            }
                        }
                    }
                }
            }

            return modifiedEntitiesArrangeRequest;
        }

        /// <summary>
        /// Walks up a collection's parent chain and returns true once any ancestor is requested for
        /// this environment. Example: for chain A, B, C with A requested, checking C tests B
        /// (absent), then recurses to B, finds A and returns true.
        /// </summary>
        private static bool RemoveCollection(
            Collection collectionData,
            Environment environment,
            List<EntityArrangeModel> entitiesArrangeRequest)
        {
            if (collectionData?.Parent != null &&
                entitiesArrangeRequest.Exists(
                    c =>
                        c.EntityId == collectionData.Parent.Id &&
                        c.SourceEnvironmentId == environment.Id))
            {
                return true;
            }

            // The parent is looked up by id; when it is not found, the null passed in ends the
            // walk with false, as does a collection without a parent.
            return collectionData?.Parent != null &&
                   RemoveCollection(
                       environment.Collections.FirstOrDefault(c => c.Id == collectionData.Parent.Id),
                       environment,
                       entitiesArrangeRequest);
        }
    }
}
