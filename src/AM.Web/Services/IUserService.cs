using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AM.Web.Models;
using Microsoft.AspNetCore.Identity;

namespace AM.Web.Services
{
    /// <summary>
    /// Writes report their outcome as an IdentityResult, while lookups return the entity itself.
    /// DeleteUsersInBulk is the only write that is not asynchronous.
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Stores a new user in the system.
        /// </summary>
        /// <param name="user">A new user containing the minimum required info.</param>
        /// <param name="password">User's password. Must conform with the password policy,
        /// i.e. contain at least one small letter, one capital letter, one number and one special character.
        /// Without one, the user has no password and signs in with the Windows account.</param>
        Task<IdentityResult> CreateUser(User user, string password = null);

        /// <summary>
        /// Updates an already existing user.
        /// </summary>
        /// <param name="user">User to be updated.</param>
        /// <returns><see cref="IdentityResult"/> of the changes.</returns>
        Task<IdentityResult> UpdateUser(User user);

        /// <summary>
        /// Removes a user from the system.
        /// </summary>
        /// <param name="user">The user to remove.</param>
        /// <returns><see cref="IdentityResult"/> of the changes.</returns>
        Task<IdentityResult> DeleteUser(User user);

        /// <summary>
        /// Updates multiple users in a single transaction.
        /// </summary>
        /// <param name="users">Collection of user to update.</param>
        Task<IdentityResult> UpdateUsersInBulk(IEnumerable<User> users);
        
        /// <summary>
        /// Deletes multiple users in a single transaction.
        /// </summary>
        /// <param name="users">Collection of user to delete.</param>
        /// <returns><see cref="IdentityResult"/> of the changes.</returns>
        IdentityResult DeleteUsersInBulk(IEnumerable<User> users);

        /// <summary>
        /// Gets all users.
        /// </summary>
        /// <param name="includeProperties">
        /// Navigational properties of the User entity that are to be included in the query
        /// Example: includeProperties(user => user.Address).
        /// </param>
        /// <returns>Collection of users.</returns>
        IEnumerable<User> GetAllUsers(params Expression<Func<User, object>>[] includeProperties);
        
        /// <summary>
        /// Gets a single user by their id.
        /// </summary>
        /// <param name="id">Id of the user.</param>
        /// <param name="includeProperties">
        /// Navigational properties of the User entity that are to be included in the query
        /// Example: includeProperties(user => user.Address).
        /// </param>
        /// <returns>User with the specified id.</returns>
        User GetUser(string id, params Expression<Func<User, object>>[] includeProperties);

        /// <summary>
        /// Gets a single user by their username.
        /// </summary>
        /// <param name="username">Name of the user.</param>
        /// <param name="includeProperties">
        /// Navigational properties of the User entity that are to be included in the query
        /// Example: includeProperties(user => user.Address).
        /// </param>
        /// <returns>User with the specified name.</returns>
        User GetUserByName(string username, params Expression<Func<User, object>>[] includeProperties);

        /// <summary>
        /// Gets a single role by its id.
        /// </summary>        
        /// <param name="id">Id of the role.</param>
        /// <returns>Role with the specified id.</returns>
        Role GetRole(string id);

        /// <summary>
        /// Gets all roles
        /// </summary>
        IEnumerable<Role> GetAllRoles();

        /// <summary>
        /// Gets a single role by its name.
        /// </summary>
        /// <param name="roleName">Name of the role.</param>
        /// <returns>Role with the specified name.</returns>
        Role GetRoleByRoleName(string roleName);

        /// <summary>
        /// Checks if a windows account is already assigned to the specified user.
        /// </summary>
        /// <param name="userId">User id to check</param>
        /// <param name="userSid">User SID.</param>
        /// <param name="isNewUser">Indicates if the user is being created.</param>
        /// <returns>Indicates if the SID is already assigned to the user.</returns>
        bool CheckIfWindowsAccountAlreadyAssigned(string userId, string userSid, bool isNewUser);

        /// <summary>
        /// Updates user's roles.
        /// </summary>
        /// <param name="newRolesNames">New roles to update.</param>
        Task<IdentityResult> UpdateUserRoles(User user, string[] newRolesNames);
    }
}
