using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Data;
using AM.Web.Utilities.Startup.Authorization;

namespace AM.Web.Services.Data
{
    /// <summary>
    /// Creates, edits and retrieves environments.
    /// </summary>
    /// <seealso cref="AM.Web.Services.Data.IEnvironmentsService" />
    public interface IEnvironmentsService
    {
        /// <summary>
        /// Retrieves environments from the database.
        /// </summary>
        /// <param name="dtapId">
        /// An identifier of the Dtap the environments belong to. Set to
        /// <see cref="Guid.Empty"/> to retrieve all environments.
        /// </param>
        List<EnvironmentModel> GetEnvironments(Guid dtapId);

        /// <summary>
        /// Retrieves environments from the database.
        /// </summary>
        List<EnvironmentModel> GetAllEnvironments();

        /// <summary>
        /// Creates a new environment.
        /// </summary>
        Guid CreateEnvironment(NewEnvironmentModel environmentModel);

        /// <summary>
        /// Updates an existing environment.
        /// </summary>
        void UpdateEnvironment(EnvironmentModel environmentModel);

        /// <summary>
        /// Deletes an environment with specified id.
        /// </summary>
        /// <param name="environmentId">Id of the environment to delete.</param>
        void DeleteEnvironment(Guid environmentId);

        /// <summary>
        /// Gets an environment by its id.
        /// </summary>
        EnvironmentModel GetEnvironment(Guid id);
        
        /// <summary>
        /// Gets the remote environments.
        /// </summary>
        /// <param name="authorizationContext">The authorization context</param>
        Task<List<AmServerEnvironmentModel>> GetRemoteEnvironments(AmAuthorizationContext authorizationContext);
    }
}
