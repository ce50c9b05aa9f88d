/*
 * Turns a user-role link into a group view model. The role is looked up by id through the user
 * service to get its display name.
 */
using Microsoft.AspNetCore.Identity;
using AM.Web.Services;
using AM.Web.ViewModels.Admin;

namespace AM.Web.Utilities
{
    public static class RoleExtensions
    {
        public static GroupModel ToGroupViewModel(this IdentityUserRole<string> role, IUserService userService)
        {
            // If GetRole returns null, reading group.Name below throws.
            var group = userService.GetRole(role.RoleId);

            return new GroupModel
                       {
                           Id = role.RoleId,
                           Name = group.Name
                       };
        }
    }
}
