/*
 * Wraps ASP.NET Core Identity's UserManager and RoleManager to create, update, delete and look up
 * users and roles. Queries go through the Users and Roles queryables, with optional include
 * expressions applied by AddIncludes. Lookups by id or user name throw ArgumentException when
 * nothing matches, while GetRoleByRoleName returns null instead. The bulk methods fold the errors
 * from every user into one IdentityResult. UpdateUserRoles compares the current role names with
 * the requested ones and removes roles before adding new ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models;
using AM.Web.Utilities;
using Microsoft.AspNetCore.Identity;
using System.Linq;
using System.Linq.Expressions;

namespace AM.Web.Services
{
    public class UserService : IUserService
    {
        private readonly UserManager<User> _userManager;
        private readonly RoleManager<Role> _roleManager;

        public UserService(UserManager<User> userManager, RoleManager<Role> roleManager)
        {
            _userManager = userManager;
            _roleManager = roleManager;
        }

        public async Task<IdentityResult> CreateUser(User user, string password = null)
        {
            // A duplicate Id is reported by throwing rather than by returning a failed
            // IdentityResult; a null password creates the user with no password.
            var alreadyExists = _userManager.Users.FirstOrDefault(u => u.Id == user.Id);
            if (alreadyExists != null)
                throw new ArgumentException($"User with id {user.Id} already exists");

            return password == null ? await _userManager.CreateAsync(user) : await _userManager.CreateAsync(user, password);
        }

        public async Task<IdentityResult> UpdateUser(User user)
        {
            // Mirrors CreateUser: an unknown Id throws instead of letting UpdateAsync report it.
            var alreadyExists = _userManager.Users.FirstOrDefault(u => u.Id == user.Id);
            if (alreadyExists == null)
                throw new ArgumentException($"User with id {user.Id} doesn't exist");

            return await _userManager.UpdateAsync(user);
        }

        public async Task<IdentityResult> DeleteUser(User user)
        {
            return await _userManager.DeleteAsync(user);
        }

        public async Task<IdentityResult> UpdateUsersInBulk(IEnumerable<User> users)
        {
            var errors = new List<IdentityError>();
            // Every user is updated even after an earlier failure, and all errors are
            // concatenated; an empty sequence yields Success.
            foreach (var user in users)
            {
                errors.AddRange((await _userManager.UpdateAsync(user)).Errors);
            }

            return errors.Any() ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }

        public IdentityResult DeleteUsersInBulk(IEnumerable<User> users)
        {
            var errors = new List<IdentityError>();
            foreach (var user in users)
            {
                // Blocks on each DeleteAsync in turn, so this runs synchronously on the calling
                // thread, with the same error aggregation as the bulk update.
                errors.AddRange(_userManager.DeleteAsync(user).GetAwaiter().GetResult().Errors);
            }

            return errors.Any() ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }

        public IEnumerable<User> GetAllUsers(params Expression<Func<User, object>>[] includeProperties)
        {
            // A null array fails this pattern just like an empty one, so both take the plain query
            // without includes.
            if (includeProperties is { Length: > 0 })
                return _userManager.Users.AddIncludes(includeProperties).ToList();
            return _userManager.Users.ToList();
        }

        public User GetUser(string id, params Expression<Func<User, object>>[] includeProperties)
        {
            var user = includeProperties == null || includeProperties.Length == 0
                ? _userManager.Users.FirstOrDefault(u => u.Id == id)
                : _userManager.Users.AddIncludes(includeProperties).FirstOrDefault(u => u.Id == id);
            if (user == null) throw new ArgumentException($"No user with id {id}");
            return user;
        }

        public User GetUserByName(string username, params Expression<Func<User, object>>[] includeProperties)
        {
            // Both sides are lowered, so "Admin" matches a stored "admin".
            var user = includeProperties == null || includeProperties.Length == 0
                ? _userManager.Users.FirstOrDefault(u => u.UserName.ToLower() == username.ToLower())
                : _userManager.Users.AddIncludes(includeProperties).FirstOrDefault(u => u.UserName.ToLower() == username.ToLower());
            if (user == null) throw new ArgumentException($"No user found with user name {username}");
            return user;
        }

        public bool CheckIfWindowsAccountAlreadyAssigned(string userId, string userSid, bool isNewUser)
        {
            // A null or empty SID counts as unassigned without querying.
            if (string.IsNullOrEmpty(userSid))
            {
                return false;
            }

            // when user name is changing the user id stays to identify
            // so here we need to make sure that account is not assigned to 
            // another user in app.

            return isNewUser
                ? _userManager.Users.Any(u => u.UserSid.ToLower() == userSid.ToLower())
                : _userManager.Users.Any(u => u.Id != userId && u.UserSid.ToLower() == userSid.ToLower());
        }

        public Role GetRole(string id)
        {
            var role = _roleManager.Roles.FirstOrDefault(r => r.Id == id);
            if (role == null) throw new ArgumentException($"No role with id {id}");
            return role;
        }

        public IEnumerable<Role> GetAllRoles()
        {
            return _roleManager.Roles.ToList();
        }

        /// <summary>
        /// Unlike GetRole, a missing name returns null, and the name comparison is plain equality.
        /// </summary>
        public Role GetRoleByRoleName(string roleName)
        {
            return _roleManager.Roles.FirstOrDefault(r => r.Name == roleName);
        }

        public async Task<IdentityResult> UpdateUserRoles(User user, string[] newRolesNames)
        {
            // AsEnumerable moves the filtering into memory, so the users and roles are enumerated
            // in full before the Where runs.
            var roleIdsUserCurrentlyHas = _userManager.Users.AsEnumerable().Where(u => u.Id == user.Id)
                .SelectMany(usr => usr.Roles).Select(r => r.RoleId).ToArray();
            var allRolesThatUserCurrentlyHas = _roleManager.Roles.AsEnumerable()
                .Where(r => roleIdsUserCurrentlyHas.Any(rId => r.Id == rId)).Select(r => r.Name).ToArray();

            // Example: current {Admin, Viewer} and requested {Viewer, Editor} give rolesToRemove
            // {Admin} and rolesToAdd {Editor}; Except also drops duplicates.
            var rolesToRemove = allRolesThatUserCurrentlyHas.Except(newRolesNames).ToArray();
            var rolesToAdd = newRolesNames.Except(allRolesThatUserCurrentlyHas).ToArray();

            // The default result serves only for its empty Errors check; when no change is needed,
            // Success is returned instead.
            var result = new IdentityResult();
            var updateRolesInDb = false;

            if (rolesToRemove.Any())
            {
                result = await _userManager.RemoveFromRolesAsync(user, rolesToRemove);
                updateRolesInDb = true;
            }

            // Adding is skipped when removal reported errors, so the caller then receives the
            // removal result.
            if (!result.Errors.Any() && rolesToAdd.Any())
            {
                result = await _userManager.AddToRolesAsync(user, rolesToAdd);
                updateRolesInDb = true;
            }

            return updateRolesInDb ? result : IdentityResult.Success;
        }
    }
}
