/*
 * Carries out data portal requests against the environment repositories. Fetch and Delete take the
 * environment, object id and type name from the criteria. Insert and Update take the object itself
 * and find the environment from the request context, falling back to the criteria. Commands arrive
 * as the request object and run through IDataPortalCommand.Run; the synchronous forms block on the
 * same task. Unknown types, missing environments and missing objects raise exceptions instead of
 * returning null.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AutomationMachine.Data.BusinessObjects.Exceptions;
using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
using AutomationMachine.Data.BusinessObjects.Server.Shared;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;

namespace AutomationMachine.Data.BusinessObjects.Server
{
    /// <summary>
    /// Serves the business objects of the data store to clients by their type names: fetch, insert, update and
    /// delete them, and run commands on them.
    /// </summary>
    public class DataPortalServer : IDataPortalServer
    {
        /// <summary>
        /// The type names that clients send name the domain assembly AM.Data.Domain, which is part of this one.
        /// </summary>
        static DataPortalServer()
        {
            // Without this handler, Type.GetType in Fetch and Delete would throw for type names
            // qualified with AM.Data.Domain. Returning null for any other name leaves its
            // resolution to other handlers.
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                new AssemblyName(args.Name).Name == "AM.Data.Domain" ? typeof(AmPackage).Assembly : null;
        }

        /// <summary>
        /// A null repository means the environment is unknown. It is reported as not found here
        /// rather than failing later with a null reference.
        /// </summary>
        private static IAMRepository RepositoryOf(Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)
                   ?? throw new ObjectNotFoundDataPortalException($"Environment {environmentId} does not exist.");
        }

        private static Criteria CriteriaOf(DataPortalRequest request)
        {
            // A Criteria sent as the request object wins over the request's Criteria property;
            // with neither, the request is rejected.
            return request.Request as Criteria ?? request.Criteria ?? throw new ArgumentException("The request has no criteria.");
        }

        private static Guid EnvironmentOf(DataPortalRequest request)
        {
            // When the request context gives no environment id, the criteria's id is parsed
            // instead. A save with neither then throws ArgumentException from CriteriaOf.
            return request.Context?.EnvironmentId ?? CriteriaOf(request).EnvironmentId.ParseGuid();
        }

        public DataPortalResult Fetch(DataPortalRequest request)
        {
            var criteria = CriteriaOf(request);
            var repository = RepositoryOf(criteria.EnvironmentId.ParseGuid());
            var id = criteria.ObjectId.ParseGuid();
            // With throwOnError set to true, an unresolvable type name throws instead of returning
            // null, so the comparisons below never see null.
            var type = Type.GetType(criteria.ObjectType, true);
            // Only exact type matches count. For example, an AmUserTargetedLayer does not equal
            // typeof(AmLayer), so it reaches the exception.
            object result = type == typeof(AmPackage) ? repository.GetPackage(id)
                : type == typeof(AmCollection) ? repository.GetCollection(id)
                : type == typeof(AmLayer) ? repository.GetLayer(id)
                : type == typeof(AmPackageCategory) ? repository.GetPackageCategory(id)
                : type == typeof(AmComputer) ? repository.GetComputer(id)
                : type == typeof(AmPlugin) ? repository.GetPlugin(id)
                : throw new ArgumentException($"{type.Name} objects are not served.");
            // A repository that returns null for the id becomes ObjectNotFoundDataPortalException,
            // so callers never receive an empty result.
            return new DataPortalResult(result ?? throw new ObjectNotFoundDataPortalException($"{type.Name} {id} does not exist."));
        }

        public void Insert(DataPortalRequest request)
        {
            Save(request, true);
        }

        public void Update(DataPortalRequest request)
        {
            Save(request, false);
        }

        /// <summary>
        /// isNew chooses between insert and update for packages, collections and layers;
        /// categories, computers and plugins are saved the same way either way.
        /// </summary>
        private static void Save(DataPortalRequest request, bool isNew)
        {
            var environmentId = EnvironmentOf(request);
            var repository = RepositoryOf(environmentId);
            if (request.Request is BusinessBase businessObject)
            {
                // Stamps the object with the environment it is being saved into before the
                // type-specific save runs.
                businessObject.EnvironmentInfo = new IdObject(environmentId);
            }

            switch (request.Request)
            {
                // The package's category object is looked up again from its CategoryId before the
                // package is stored.
                case AmPackage package:
                    package.PackageCategory = repository.GetPackageCategory(package.CategoryId);
                    if (isNew)
                    {
                        repository.InsertPackage(package);
                    }
                    else
                    {
                        repository.UpdatePackage(package, true);
                    }

                    break;
                case AmCollection collection:
                    if (isNew)
                    {
                        repository.InsertCollection(collection);
                    }
                    else
                    {
                        repository.UpdateCollection(collection, true);
                    }

                    break;
                case AmLayer layer:
                    if (isNew)
                    {
                        repository.InsertLayer(layer);
                    }
                    else
                    {
                        repository.UpdateLayer(layer, true);
                    }

                    break;
                case AmPackageCategory category:
                    repository.AddPackageCategory(category);
                    break;
                case AmComputer computer:
                    // Computers save themselves rather than through the repository, so the
                    // environment id is set on the object first.
                    computer.EnvironmentId = environmentId;
                    computer.Save();
                    break;
                case AmPlugin plugin:
                    repository.SavePlugin(plugin);
                    break;
                default:
                    // A null request object is reported as "Nothing".
                    throw new ArgumentException($"{request.Request?.GetType().Name ?? "Nothing"} cannot be saved.");
            }
        }

        public void Delete(DataPortalRequest request)
        {
            var criteria = CriteriaOf(request);
            var repository = RepositoryOf(criteria.EnvironmentId.ParseGuid());
            var id = criteria.ObjectId.ParseGuid();
            var type = Type.GetType(criteria.ObjectType, true);
            // Plugins can be fetched and saved, but here they fall through to the exception with
            // every other unlisted type.
            if (type == typeof(AmPackage))
            {
                repository.DeletePackage(id);
            }
            else if (type == typeof(AmCollection))
            {
                repository.DeleteCollection(id);
            }
            else if (type == typeof(AmLayer))
            {
                repository.DeleteLayer(id);
            }
            else if (type == typeof(AmPackageCategory))
            {
                repository.DeletePackageCategory(id);
            }
            else if (type == typeof(AmComputer))
            {
                repository.DeleteComputer(id);
            }
            else
            {
                throw new ArgumentException($"{type.Name} objects cannot be deleted.");
            }
        }

        private static IDataPortalCommand CommandOf(DataPortalRequest request)
        {
            // Commands arrive as the request object itself. For example, AmExportCommand's Run
            // returns the name of the export archive.
            return request.Request as IDataPortalCommand
                   ?? throw new ArgumentException($"{request.RequestType} is not a command.");
        }

        public void Execute(DataPortalRequest request)
        {
            // Blocks until the command finishes, with no progress and no cancellation. A failure
            // surfaces wrapped in AggregateException by Wait.
            CommandOf(request).Run(EnvironmentOf(request), null, CancellationToken.None).Wait();
        }

        public Task ExecuteAsync(DataPortalRequest request, IProgress<IProgressInfo> progress, CancellationToken cancellationToken)
        {
            return CommandOf(request).Run(EnvironmentOf(request), progress, cancellationToken);
        }

        public DataPortalActionResponse SendRequest(DataPortalRequest request)
        {
            // Blocking wrapper over SendRequestAsync; failures come wrapped in AggregateException
            // by Result.
            return SendRequestAsync(request, null, CancellationToken.None).Result;
        }

        public async Task<DataPortalActionResponse> SendRequestAsync(DataPortalRequest request, IProgress<IProgressInfo> progress, CancellationToken cancellationToken)
        {
            // Whatever Run returns is put in Result, such as the archive file name for an export.
            return new DataPortalActionResponse { Result = await CommandOf(request).Run(EnvironmentOf(request), progress, cancellationToken) };
        }
    }
}
