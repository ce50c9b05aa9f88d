/*
 * Finds the stored user for a Windows account name. The name is translated to a SID, and that SID
 * is matched against users' stored SIDs, ignoring case. A name that does not resolve returns null.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AM.Web.Models;
using Microsoft.AspNetCore.Identity;

namespace AM.Web.Utilities
{
    public static class UserManagerExtensions
    {
        public static async Task<User> GetUserByWindowsUserNameAsync(
            this UserManager<User> userManager,
            string windowsUserName)
        {
            // The SID lookup is blocking, so it runs through Task.Run. A failed lookup comes back
            // as an empty string, not an exception.
            var userSid = await Task.Run(() => WindowsAccount.GetUserSidByUserName(windowsUserName));
            if (!string.IsNullOrEmpty(userSid))
            {
                // Both sides are lower-cased so SIDs that differ only in case still match, and
                // users with no SID are excluded first. FirstOrDefault returns null when no user
                // matches.
                Expression<System.Func<User, bool>> userFilter = u => 
                    !string.IsNullOrEmpty(u.UserSid) && u.UserSid.ToLower() == userSid.ToLower();
                var user = userManager.Users.FirstOrDefault(userFilter);
                return user;
            }

            return null;
        }
    }
}
